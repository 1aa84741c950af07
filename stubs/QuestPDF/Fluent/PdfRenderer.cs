// Sustituto de QuestPDF (ningún registro de aquí lo sirve), escrito a partir de las llamadas de
// PortfolioReportService; la maquetación la hace MigraDocCore.Rendering.
// Aquí: traduce las páginas descritas a un documento MigraDoc y lo guarda como PDF. Columnas y textos
// van al flujo como párrafos; filas, tablas y cajas con borde o fondo, como tablas de MigraDoc.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using MColor = MigraDocCore.DocumentObjectModel.Color;
using MDocument = MigraDocCore.DocumentObjectModel.Document;
using MUnit = MigraDocCore.DocumentObjectModel.Unit;

namespace QuestPDF.Fluent;

internal sealed class PdfRenderer
{
    private readonly float _defaultFontSize;

    // Espacio vertical aún no colocado (rellenos exteriores y espaciado de columnas)
    private double _pending;

    static PdfRenderer()
    {
        GlobalFontSettings.FontResolver = new DejaVuFontResolver();
    }

    private PdfRenderer(float defaultFontSize) => _defaultFontSize = defaultFontSize;

    internal static void Save(IEnumerable<PageDescriptor> pages, string filePath)
    {
        var document = NewDocument();
        foreach (var page in pages)
            new PdfRenderer(page.TextStyle.Size).AddSection(document, page);

        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(filePath);
    }

    private void AddSection(MDocument document, PageDescriptor page)
    {
        var section = document.AddSection();
        var setup = section.PageSetup;
        setup.PageWidth = MUnit.FromPoint(page.PageSize.Width);
        setup.PageHeight = MUnit.FromPoint(page.PageSize.Height);
        setup.LeftMargin = MUnit.FromPoint(page.MarginLeftPoints);
        setup.RightMargin = MUnit.FromPoint(page.MarginRightPoints);
        setup.HeaderDistance = MUnit.FromPoint(page.MarginTopPoints);
        setup.FooterDistance = MUnit.FromPoint(page.MarginBottomPoints);

        double width = page.PageSize.Width - page.MarginLeftPoints - page.MarginRightPoints;
        Render(page.HeaderContainer, section.Headers.Primary.Elements, width, false, ParagraphAlignment.Left);
        _pending = 0;
        Render(page.ContentContainer, section.Elements, width, false, ParagraphAlignment.Left);
        _pending = 0;
        RenderStacked(page.FooterContainer, section.Footers.Primary.Elements, width);

        // MigraDoc no aparta el cuerpo de la cabecera ni del pie: los márgenes se amplían con su altura
        setup.TopMargin = MUnit.FromPoint(page.MarginTopPoints + Measure(section.Headers.Primary.Elements, width));
        setup.BottomMargin = MUnit.FromPoint(page.MarginBottomPoints + Measure(section.Footers.Primary.Elements, width));
    }

    private static MDocument NewDocument()
    {
        var document = new MDocument();
        document.Styles["Normal"].Font.Name = "DejaVu Sans";
        return document;
    }

    // Alto que ocupan los elementos maquetados solos, con el ancho dado
    private static double Measure(DocumentElements elements, double width)
    {
        var probe = NewDocument();
        var section = probe.AddSection();
        var setup = section.PageSetup;
        setup.PageWidth = MUnit.FromPoint(width);
        setup.PageHeight = MUnit.FromPoint(10000);
        setup.TopMargin = setup.BottomMargin = setup.LeftMargin = setup.RightMargin = 0;
        foreach (DocumentObject element in elements)
            section.Elements.Add((DocumentObject)element.Clone());

        var renderer = new DocumentRenderer(probe);
        renderer.PrepareDocument();
        return renderer.GetRenderInfoFromPage(1)
            .Select(i => i.LayoutInfo.ContentArea.Y.Point + i.LayoutInfo.ContentArea.Height.Point)
            .DefaultIfEmpty(0)
            .Max();
    }

    // MigraDoc superpone los elementos seguidos de un pie: el pie va como una sola tabla, una fila por elemento
    private void RenderStacked(Container container, DocumentElements target, double width)
    {
        var column = container.IsBox ? null : container.Content as ColumnDescriptor;
        var items = column?.Items ?? new List<Container> { container };
        var alignment = container.AlignRight ? ParagraphAlignment.Right
            : container.AlignCenter ? ParagraphAlignment.Center : ParagraphAlignment.Left;
        var table = AddTable(target, false, new[] { width });
        for (int i = 0; i < items.Count; i++)
        {
            var cell = table.AddRow().Cells[0];
            FillCell(cell, items[i], width, alignment, true);
            if (i > 0) cell.Row.TopPadding = cell.Row.TopPadding.Point + column!.SpacingPoints;
        }
    }

    private void Render(Container container, DocumentElements target, double width, bool inCell, ParagraphAlignment alignment)
    {
        _pending += container.OuterTop;
        if (container.IsBox)
        {
            var box = AddTable(target, inCell, new[] { width });
            FillCell(box.AddRow().Cells[0], container, width, alignment, false);
        }
        else
        {
            RenderContent(container, target, width, inCell, alignment);
        }
        _pending += container.OuterBottom;
    }

    private void RenderContent(Container container, DocumentElements target, double width, bool inCell, ParagraphAlignment alignment)
    {
        if (container.AlignRight) alignment = ParagraphAlignment.Right;
        if (container.AlignCenter) alignment = ParagraphAlignment.Center;

        switch (container.Content)
        {
            case TextDescriptor text:
                AddParagraph(target, text, alignment);
                break;

            // Hueco vacío (una raya de borde): sin esto MigraDoc le da a la celda el alto de una línea
            case null when inCell:
                AddSpacer(target, 0.01);
                break;

            case ColumnDescriptor column:
                for (int i = 0; i < column.Items.Count; i++)
                {
                    if (i > 0) _pending += column.SpacingPoints;
                    Render(column.Items[i], target, width, inCell, alignment);
                }
                break;

            case RowDescriptor row:
                double fixedWidth = row.Items.Where(i => i.Constant).Sum(i => i.Size);
                double relativeTotal = row.Items.Where(i => !i.Constant).Sum(i => i.Size);
                var rowWidths = row.Items
                    .Select(i => i.Constant ? i.Size : (width - fixedWidth) * i.Size / relativeTotal)
                    .ToArray();
                var rowCells = AddTable(target, inCell, rowWidths).AddRow().Cells;
                for (int i = 0; i < row.Items.Count; i++)
                    FillCell(rowCells[i], row.Items[i].Item, rowWidths[i], alignment, true);
                break;

            case TableDescriptor table:
                double total = table.Columns.RelativeWidths.Sum();
                var widths = table.Columns.RelativeWidths.Select(w => width * w / total).ToArray();
                var grid = AddTable(target, inCell, widths);
                Row? current = null;
                int columnIndex = 0;
                foreach (var cell in table.Cells)
                {
                    int span = Math.Clamp(cell.Span, 1, widths.Length);
                    if (current == null || columnIndex + span > widths.Length)
                    {
                        current = grid.AddRow();
                        columnIndex = 0;
                    }
                    var targetCell = current.Cells[columnIndex];
                    targetCell.MergeRight = span - 1;
                    FillCell(targetCell, cell, widths.Skip(columnIndex).Take(span).Sum(), alignment, true);
                    columnIndex += span;
                }
                break;
        }
    }

    // Aplica a la celda el fondo, los bordes y los rellenos del hueco y pone dentro su contenido
    private void FillCell(Cell cell, Container container, double width, ParagraphAlignment alignment, bool outerInside)
    {
        if (container.BackgroundColor != null)
            cell.Shading.Color = ToColor(container.BackgroundColor);

        var borderColor = ToColor(container.BorderColorValue ?? "#000000");
        if (container.BorderTopWidth > 0)
        {
            cell.Borders.Top.Width = container.BorderTopWidth;
            cell.Borders.Top.Color = borderColor;
        }
        if (container.BorderBottomWidth > 0)
        {
            cell.Borders.Bottom.Width = container.BorderBottomWidth;
            cell.Borders.Bottom.Color = borderColor;
        }

        double top = container.InnerTop + (outerInside ? container.OuterTop : 0);
        double bottom = container.InnerBottom + (outerInside ? container.OuterBottom : 0);
        // Vertical padding belongs to the MigraDoc row, so the largest top or bottom padding among
        // a row's cells applies to every cell in it, while QuestPDF pads each cell on its own.
        cell.Row.TopPadding = Math.Max(cell.Row.TopPadding.Point, top);
        cell.Row.BottomPadding = Math.Max(cell.Row.BottomPadding.Point, bottom);
        cell.Format.LeftIndent = container.InnerLeft;
        cell.Format.RightIndent = container.InnerRight;

        double outside = _pending;
        _pending = 0;
        RenderContent(container, cell.Elements, width - container.InnerLeft - container.InnerRight, true, alignment);
        _pending = outside;
    }

    private Table AddTable(DocumentElements target, bool inCell, double[] widths)
    {
        if (inCell)
            throw new NotSupportedException("MigraDocCore no anida tablas, filas ni cajas dentro de una celda.");

        // Las tablas no tienen espacio anterior: el pendiente va como un párrafo vacío de esa altura
        if (_pending > 0)
            AddSpacer(target, _pending);
        _pending = 0;

        var table = target.AddTable();
        table.TopPadding = table.BottomPadding = table.LeftPadding = table.RightPadding = 0;
        foreach (double w in widths)
            table.AddColumn(MUnit.FromPoint(w));
        return table;
    }

    private static void AddSpacer(DocumentElements target, double height)
    {
        var spacer = target.AddParagraph();
        spacer.Format.LineSpacingRule = LineSpacingRule.Exactly;
        spacer.Format.LineSpacing = MUnit.FromPoint(height);
    }

    private void AddParagraph(DocumentElements target, TextDescriptor text, ParagraphAlignment alignment)
    {
        var paragraph = target.AddParagraph();
        paragraph.Format.SpaceBefore = MUnit.FromPoint(_pending);
        paragraph.Format.Alignment = alignment;
        paragraph.Format.Font.Size = _defaultFontSize;
        _pending = 0;

        foreach (var span in text.Spans)
        {
            var formatted = paragraph.AddFormattedText();
            if (span.Kind == TextSpanKind.PageNumber) formatted.AddPageField();
            else if (span.Kind == TextSpanKind.TotalPages) formatted.AddNumPagesField();
            else formatted.AddText(KeepLeadingSpaces(span.Content));

            if (span.Size.HasValue) formatted.Size = span.Size.Value;
            if (span.IsBold) formatted.Bold = true;
            if (span.IsItalic) formatted.Italic = true;
            if (span.Color != null) formatted.Color = ToColor(span.Color);
        }
    }

    // MigraDoc se come los espacios iniciales; como espacios duros se ven
    private static string KeepLeadingSpaces(string text)
    {
        string rest = text.TrimStart(' ');
        return new string('\u00A0', text.Length - rest.Length) + rest;
    }

    /// <summary>
    /// The alpha byte is always forced to FF, so transparency in #AARRGGBB is lost, and short forms
    /// are read as plain numbers (#FFF becomes 0x000FFF, a blue), whereas QuestPDF accepts #RGB,
    /// #ARGB, #RRGGBB and #AARRGGBB.
    /// </summary>
    private static MColor ToColor(string hex) => new(0xFF000000 | Convert.ToUInt32(hex.TrimStart('#'), 16));
}
