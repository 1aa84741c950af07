// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: el estilo de texto por defecto de una página.
namespace QuestPDF.Infrastructure;

public sealed class TextStyle
{
    internal float Size { get; private set; } = 12;

    /// <summary>
    /// Changes this instance; QuestPDF returns a new TextStyle instead.
    /// </summary>
    public TextStyle FontSize(float value)
    {
        Size = value;
        return this;
    }
}
