// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: la implementación del hueco (IContainer). Los rellenos puestos antes de un borde o fondo
// quedan fuera de la caja (espacio encima/debajo); los puestos después, dentro.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

internal sealed class Container : ITableCellContainer
{
    internal float OuterTop { get; set; }
    internal float OuterBottom { get; set; }
    internal float InnerTop { get; set; }
    internal float InnerBottom { get; set; }
    internal float InnerLeft { get; set; }
    internal float InnerRight { get; set; }
    internal float BorderTopWidth { get; set; }
    internal float BorderBottomWidth { get; set; }
    internal string? BorderColorValue { get; set; }
    internal string? BackgroundColor { get; set; }
    internal bool AlignRight { get; set; }
    internal bool AlignCenter { get; set; }
    internal int Span { get; set; } = 1;

    // ColumnDescriptor, RowDescriptor, TableDescriptor, TextDescriptor o nada
    internal object? Content { get; set; }

    internal bool IsBox => BorderTopWidth > 0 || BorderBottomWidth > 0 || BackgroundColor != null;
}
