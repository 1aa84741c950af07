// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: un tramo de texto con su tamaño, negrita, cursiva y color.
namespace QuestPDF.Fluent;

/// <summary>
/// Only four styles here; QuestPDF offers many more, e.g. Underline.
/// </summary>
public sealed class TextSpanDescriptor
{
    internal TextSpanDescriptor(string text, TextSpanKind kind)
    {
        Content = text;
        Kind = kind;
    }

    internal string Content { get; }
    internal TextSpanKind Kind { get; }
    internal float? Size { get; private set; }
    internal bool IsBold { get; private set; }
    internal bool IsItalic { get; private set; }
    internal string? Color { get; private set; }

    public TextSpanDescriptor FontSize(float value)
    {
        Size = value;
        return this;
    }

    public TextSpanDescriptor Bold()
    {
        IsBold = true;
        return this;
    }

    public TextSpanDescriptor Italic()
    {
        IsItalic = true;
        return this;
    }

    public TextSpanDescriptor FontColor(string color)
    {
        Color = color;
        return this;
    }
}
