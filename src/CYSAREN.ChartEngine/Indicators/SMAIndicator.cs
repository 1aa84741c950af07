/*
 * Computes a simple moving average of closing prices and draws it as a polyline over the candles.
 * Calculate must run before Draw, since Draw plots whatever values the last Calculate left.
 */
using Avalonia;
using Avalonia.Media;
using CYSAREN.ChartEngine.Models;
using System.Collections.Generic;
using System.Linq;

namespace CYSAREN.ChartEngine.Indicators;

public class SMAIndicator : IIndicator
{
    private readonly int period;

    public string Name => "SMA";

    private readonly List<double> values =
        new();

    public SMAIndicator(int period)
    {
        this.period = period;
    }

    public void Calculate(
        IReadOnlyList<Candle> candles)
    {
        values.Clear();

        for (int i = 0; i < candles.Count; i++)
        {
            // Example with period 3 and closes 10, 11, 15: the values are NaN, NaN, then 12.
            if (i < period - 1)
            {
                values.Add(double.NaN);
                continue;
            }

            decimal sum = 0;

            for (int j = i - period + 1; j <= i; j++)
                sum += candles[j].Close;

            values.Add((double)(sum / period));
        }
    }

    public void Draw(
        DrawingContext context,
        Rect area,
        IReadOnlyList<Candle> candles)
    {
        if (candles.Count == 0)
            return;

        // The scale uses the whole series' range, as the candle renderer does, so the line sits on
        // the candles' price scale.
        decimal max =
            candles.Max(c => c.High);

        decimal min =
            candles.Min(c => c.Low);

        if (max == min)
            return;

        double scaleY =
            area.Height /
            (double)(max - min);

        var pen =
            new Pen(
                Brushes.DeepSkyBlue,
                2);

        Point? previous = null;

        // When the area is sized count × candle step, this gap equals one candle step, which
        // places point i on the center of candle i.
        double candleGap =
            area.Width / candles.Count;

        for (int i = 0; i < values.Count; i++)
        {
            if (double.IsNaN(values[i]))
                continue;

            double x =
                area.Left +
                i * candleGap;

            double y =
                area.Bottom -
                (values[i] - (double)min) * scaleY;

            var current =
                new Point(x, y);

            if (previous.HasValue)
                context.DrawLine(
                    pen,
                    previous.Value,
                    current);

            previous = current;
        }
    }
}
