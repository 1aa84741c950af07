// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: qué pone un tramo de texto: su texto, el número de la página o el total de páginas.
namespace QuestPDF.Fluent;

internal enum TextSpanKind
{
    Text,
    PageNumber,
    TotalPages
}
