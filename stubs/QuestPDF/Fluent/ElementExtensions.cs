// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: las llamadas encadenadas sobre un hueco (adornos y contenido).
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static ITableCellContainer ColumnSpan(this ITableCellContainer container, int columns)
    {
        ((Container)container).Span = columns;
        return container;
    }

    /// <summary>
    /// A second content call on the same slot silently replaces the first here, whereas QuestPDF
    /// throws when a single-child container gets two children.
    /// </summary>
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        => ((Container)container).Content = Build(handler);

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
        => ((Container)container).Content = Build(handler);

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
        => ((Container)container).Content = Build(handler);

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
        => ((Container)container).Content = Build(handler);

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        ((Container)container).Content = descriptor;
        return descriptor.Span(text);
    }

    /// <summary>
    /// No line element is made: it only sets the slot's top border width, unlike QuestPDF, which
    /// draws the line as its own element.
    /// </summary>
    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
    {
        var line = (Container)container;
        line.BorderTopWidth = thickness;
        return new LineDescriptor(line);
    }

    /// <summary>
    /// Unlike QuestPDF, where Padding insets all four sides of what it wraps, left and right take
    /// effect here only inside a box.
    /// </summary>
    public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);

    public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, value, 0, 0, 0);

    public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, value, 0, 0);

    public static IContainer BorderTop(this IContainer container, float value) => Set(container, c => c.BorderTopWidth = value);

    public static IContainer BorderBottom(this IContainer container, float value) => Set(container, c => c.BorderBottomWidth = value);

    public static IContainer BorderColor(this IContainer container, string color) => Set(container, c => c.BorderColorValue = color);

    public static IContainer Background(this IContainer container, string color) => Set(container, c => c.BackgroundColor = color);

    public static IContainer AlignRight(this IContainer container) => Set(container, c => c.AlignRight = true);

    public static IContainer AlignCenter(this IContainer container) => Set(container, c => c.AlignCenter = true);

    private static T Build<T>(Action<T> handler) where T : new()
    {
        var descriptor = new T();
        handler(descriptor);
        return descriptor;
    }

    // Fuera de la caja solo cuenta el espacio vertical: el informe no rellena a los lados sin borde ni fondo
    private static IContainer Pad(IContainer container, float top, float bottom, float left, float right)
        => Set(container, c =>
        {
            if (!c.IsBox)
            {
                c.OuterTop += top;
                c.OuterBottom += bottom;
                return;
            }
            c.InnerTop += top;
            c.InnerBottom += bottom;
            c.InnerLeft += left;
            c.InnerRight += right;
        });

    private static IContainer Set(IContainer container, Action<Container> change)
    {
        change((Container)container);
        return container;
    }
}
