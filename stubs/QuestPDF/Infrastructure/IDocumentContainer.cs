// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: el documento al que se añaden páginas.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public interface IDocumentContainer
{
    IDocumentContainer Page(Action<PageDescriptor> handler);
}
