// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: un párrafo hecho de tramos de texto y de números de página.
namespace QuestPDF.Fluent;

public sealed class TextDescriptor
{
    internal List<TextSpanDescriptor> Spans { get; } = new();

    public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor(text ?? "", TextSpanKind.Text));

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor("", TextSpanKind.PageNumber));

    public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor("", TextSpanKind.TotalPages));

    private TextSpanDescriptor Add(TextSpanDescriptor span)
    {
        Spans.Add(span);
        return span;
    }
}
