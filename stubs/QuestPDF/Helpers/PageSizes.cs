// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: los tamaños de página con nombre (A4: 210 × 297 mm).
namespace QuestPDF.Helpers;

public static class PageSizes
{
    /// <summary>
    /// Only A4 here; QuestPDF lists more sizes, such as Letter.
    /// </summary>
    public static PageSize A4 => new(210 / 25.4f * 72, 297 / 25.4f * 72);
}
