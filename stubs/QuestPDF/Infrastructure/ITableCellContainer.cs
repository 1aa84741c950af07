// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: la celda de una tabla, que además puede ocupar varias columnas.
namespace QuestPDF.Infrastructure;

public interface ITableCellContainer : IContainer
{
}
