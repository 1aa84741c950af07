// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: una fila de elementos lado a lado, de ancho fijo (puntos) o proporcional al resto.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class RowDescriptor
{
    internal List<(Container Item, float Size, bool Constant)> Items { get; } = new();

    public IContainer RelativeItem(float size = 1) => Add(size, false);

    public IContainer ConstantItem(float size) => Add(size, true);

    private IContainer Add(float size, bool constant)
    {
        var item = new Container();
        Items.Add((item, size, constant));
        return item;
    }
}
