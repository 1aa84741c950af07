// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: una columna de elementos apilados con un espacio entre ellos.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    internal float SpacingPoints { get; private set; }
    internal List<Container> Items { get; } = new();

    public void Spacing(float value) => SpacingPoints = value;

    public IContainer Item()
    {
        var item = new Container();
        Items.Add(item);
        return item;
    }
}
