// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: el tamaño de una página, en puntos.
namespace QuestPDF.Helpers;

/// <summary>
/// No Landscape() or Portrait() here, unlike QuestPDF's PageSize.
/// </summary>
public sealed class PageSize
{
    public PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }
}
