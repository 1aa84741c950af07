// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: una página (tamaño, márgenes, estilo de texto, cabecera, contenido y pie).
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginLeftPoints { get; private set; }
    internal float MarginRightPoints { get; private set; }
    internal float MarginTopPoints { get; private set; }
    internal float MarginBottomPoints { get; private set; }
    internal TextStyle TextStyle { get; private set; } = new();
    internal Container HeaderContainer { get; } = new();
    internal Container ContentContainer { get; } = new();
    internal Container FooterContainer { get; } = new();

    public void Size(PageSize pageSize) => PageSize = pageSize;

    /// <summary>
    /// These margin setters ignore the unit and take centimetres (2 → 56.7 pt). QuestPDF converts
    /// by the unit given.
    /// </summary>
    public void MarginLeft(float value, Unit unit) => MarginLeftPoints = ToPoints(value, unit);

    public void MarginRight(float value, Unit unit) => MarginRightPoints = ToPoints(value, unit);

    public void MarginTop(float value, Unit unit) => MarginTopPoints = ToPoints(value, unit);

    public void MarginBottom(float value, Unit unit) => MarginBottomPoints = ToPoints(value, unit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(new TextStyle());

    public IContainer Header() => HeaderContainer;

    public IContainer Content() => ContentContainer;

    public IContainer Footer() => FooterContainer;

    // Unit solo tiene centímetros: 72 puntos por pulgada de 2,54 cm
    private static float ToPoints(float value, Unit unit) => value / 2.54f * 72;
}
