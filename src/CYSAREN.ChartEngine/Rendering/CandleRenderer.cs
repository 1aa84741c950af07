/*
 * Draws the visible window of candles as wicks and bodies inside the plot area deflated by 25 px.
 * It takes the window start and size from the viewport. Prices map to y through the range of the
 * whole series, so panning leaves the vertical scale unchanged. Candles are laid out left to right
 * at the viewport's per-candle step.
 */
using Avalonia;
using Avalonia.Media;
using CYSAREN.ChartEngine.Models;
using CYSAREN.ChartEngine.Viewport;

namespace CYSAREN.ChartEngine.Rendering;

public class CandleRenderer
{
    /// <summary>
    /// Brushes and pens are built once and reused for every candle.
    /// </summary>
    private readonly SolidColorBrush bullBrush =
        new SolidColorBrush(
            Color.Parse("#22C55E"));

    private readonly SolidColorBrush bearBrush =
        new SolidColorBrush(
            Color.Parse("#EF4444"));

    private readonly Pen bullPen =
        new Pen(
            new SolidColorBrush(
                Color.Parse("#22C55E")),
            1);

    private readonly Pen bearPen =
        new Pen(
            new SolidColorBrush(
                Color.Parse("#EF4444")),
            1);

    public void Draw(
        DrawingContext context,
        ChartViewport viewport,
        IReadOnlyList<Candle> candles)
    {
        if (candles.Count == 0)
            return;

        var area =
            viewport.PlotArea
                .Deflate(25);

        int first =
            viewport.FirstVisibleCandle;

        // Example: 80 candles, a start of 60 and room for 43 give 20. A start of 80 or more gives
        // zero or less, and nothing is drawn.
        int count =
            Math.Min(
                viewport.VisibleCandles,
                candles.Count - first);

        if (count <= 0)
            return;

        var visible =
            candles
                .Skip(first)
                .Take(count)
                .ToList();

        decimal max =
            candles.Max(c => c.High);

        decimal min =
            candles.Min(c => c.Low);

        // A flat series would make the scale below divide by zero.
        if (max == min)
            return;

        // The lowest price maps to the area bottom and the highest to the top. With a range of
        // 90–110 and a height of 400, scaleY is 20, so a price of 100 lands 200 px above the
        // bottom.
        double scaleY =
            area.Height /
            (double)(max - min);

        double candleWidth =
            viewport.CandleWidth;

        double total =
            viewport.TotalCandleWidth;

        for (int i = 0; i < count; i++)
        {
            var candle = visible[i];

            double left =
                area.Left + i * total;

            double openY =
                area.Bottom -
                (double)(candle.Open - min)
                * scaleY;

            double closeY =
                area.Bottom -
                (double)(candle.Close - min)
                * scaleY;

            double highY =
                area.Bottom -
                (double)(candle.High - min)
                * scaleY;

            double lowY =
                area.Bottom -
                (double)(candle.Low - min)
                * scaleY;

            // An unchanged close counts as bullish.
            bool bullish =
                candle.Close >= candle.Open;

            var pen =
                bullish ? bullPen : bearPen;

            var brush =
                bullish ? bullBrush : bearBrush;

            // The slot's center, so the spacing splits evenly on both sides of the body. The wick
            // is drawn first so the body covers it.
            double centerX =
                left + total / 2.0;

            // Wick
            context.DrawLine(
                pen,
                new Point(centerX, highY),
                new Point(centerX, lowY));

            // Body
            context.DrawRectangle(
                brush,
                pen,
                new Rect(
                    centerX - candleWidth / 2.0,
                    Math.Min(openY, closeY),
                    Math.Max(
                    2,
                    candleWidth),
                    Math.Max(
                        2,
                        Math.Abs(closeY - openY))));
        }
    }
}
