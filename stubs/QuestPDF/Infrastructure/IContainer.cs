// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: el hueco del documento al que se le ponen adornos (relleno, borde, fondo, alineación) y un contenido.
namespace QuestPDF.Infrastructure;

/// <summary>
/// Empty here; QuestPDF's IContainer carries a Child element.
/// </summary>
public interface IContainer
{
}
