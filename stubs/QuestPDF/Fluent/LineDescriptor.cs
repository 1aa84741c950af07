// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: una línea horizontal; se dibuja como el borde superior de un hueco vacío.
namespace QuestPDF.Fluent;

public sealed class LineDescriptor
{
    private readonly Container _container;

    internal LineDescriptor(Container container) => _container = container;

    public LineDescriptor LineColor(string color)
    {
        _container.BorderColorValue = color;
        return this;
    }
}
