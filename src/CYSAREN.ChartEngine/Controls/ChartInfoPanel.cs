/*
 * Draws a summary box of the ticker, OHLC prices and percent change near the top-left of a chart
 * area. Callers set the properties, then call Draw.
 */
using Avalonia;
using Avalonia.Media;
using System.Globalization;

namespace CYSAREN.ChartEngine.Controls;

public class ChartInfoPanel
{
    public bool Visible { get; set; }

    public string Symbol { get; set; } = "";

    public decimal Open { get; set; }

    public decimal High { get; set; }

    public decimal Low { get; set; }

    public decimal Close { get; set; }

    public double ChangePct { get; set; }

    private readonly Typeface font =
    new Typeface("Segoe UI");

    public void Draw(
    DrawingContext dc,
    Rect bounds)
    {
        // A hidden panel draws nothing, not even the box.
        if (!Visible)
            return;

        double x = bounds.Left + 10;

        Rect panel =
        new Rect(x, bounds.Top + 10, 170, 120);

        dc.DrawRectangle(
        new SolidColorBrush(
        Color.Parse("#1C2533")),
        new Pen(
        new SolidColorBrush(
        Color.Parse("#31598F"))),
        panel);

        Text("Ticker : " + Symbol,18);

        // N2 formats with the current culture, so 1234.5 prints as 1,234.50 under en-US.
        Text($"Open   : {Open:N2}",38);
        Text($"High   : {High:N2}",58);
        Text($"Low    : {Low:N2}",78);
        Text($"Close  : {Close:N2}",98);

        // ChangePct is printed as given, so 1.5 shows as 1.50%.
        Text(
        $"Change : {ChangePct:N2}%",
        118);

        void Text(string text,double y)
        {
            dc.DrawText(
            new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            font,
            12,
            Brushes.White),
            new Point(
            panel.Left+10,
            y));
        }
    }
}
