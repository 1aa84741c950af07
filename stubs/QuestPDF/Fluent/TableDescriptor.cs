// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: una tabla; las celdas se colocan en orden, de izquierda a derecha y fila a fila.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class TableDescriptor
{
    internal TableColumnsDefinitionDescriptor Columns { get; } = new();
    internal List<Container> Cells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);

    public ITableCellContainer Cell()
    {
        var cell = new Container();
        Cells.Add(cell);
        return cell;
    }
}
