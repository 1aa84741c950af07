/*
 * Draws the bottom axis line and a date label under every fifth visible candle. It works from the
 * viewport window and the same 25 px inset as the candle renderer.
 */
using Avalonia;
using Avalonia.Media;
using CYSAREN.ChartEngine.Models;
using CYSAREN.ChartEngine.Viewport;
using System.Globalization;

namespace CYSAREN.ChartEngine.Rendering;

public class TimeAxisRenderer
{
    private readonly Pen axisPen =
        new Pen(
            new SolidColorBrush(
                Color.Parse("#4B5563")),
            1);

    private readonly Typeface font =
        new Typeface(
            "Segoe UI",
            FontStyle.Normal,
            FontWeight.Normal,
            FontStretch.Normal);

    public void Draw(
        DrawingContext context,
        ChartViewport viewport,
        IReadOnlyList<Candle> candles)
    {
        if (candles.Count == 0)
            return;

        var area =
            viewport.PlotArea.Deflate(25);

        context.DrawLine(
            axisPen,
            new Point(
                area.Left,
                area.Bottom),
            new Point(
                area.Right,
                area.Bottom));

        int first =
            viewport.FirstVisibleCandle;

        int visible =
            viewport.VisibleCandles;

        double total =
            viewport.TotalCandleWidth;

        // Steps by 5 from the window start and stops at the window size or the end of the data.
        // Example: a start of 10, 43 visible and 80 candles label candles 10, 15, … 50.
        for (
            int i = 0;
            i < visible &&
            first + i < candles.Count;
            i += 5)
        {
            var candle =
                candles[first + i];

            // The slot's left edge, the same x the candle renderer uses before adding half a step;
            // the label is then shifted a further 12 px left.
            double x =
                area.Left + i * total;

            // dd MMM with the invariant culture gives a two-digit day and an English month
            // abbreviation, such as 05 Mar.
            var text =
                new FormattedText(
                    candle.Time.ToString(
                        "dd MMM",
                        CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    font,
                    11,
                    Brushes.LightGray);

            context.DrawText(
                text,
                new Point(
                    x - 12,
                    area.Bottom + 4));
        }
    }
}
