// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: la unidad de los márgenes de página.
namespace QuestPDF.Infrastructure;

public enum Unit
{
    /// <summary>
    /// Only Centimetre; QuestPDF's Unit also has Point, Millimetre, Inch and more.
    /// </summary>
    Centimetre
}
