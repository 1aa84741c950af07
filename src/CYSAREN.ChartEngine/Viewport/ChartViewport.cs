/*
 * Holds the shared view state: plot area, zoom and window start. Candle width, spacing and the
 * visible count are derived from them.
 */
using Avalonia;

namespace CYSAREN.ChartEngine.Viewport;

public class ChartViewport
{
    // Pan
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }

    // Zoom
    public double ZoomX { get; set; } = 1.0;

    // Area do gráfico
    public Rect PlotArea { get; set; }

    public double CandleWidth => 12 * ZoomX;

    public int FirstVisibleCandle { get; set; } = 0;

    // The candles that fit in the candle area (PlotArea.Deflate(25))
    public int VisibleCandles => Math.Max(1, (int)((PlotArea.Width - 50) / TotalCandleWidth));

    public double CandleSpacing
        => CandleWidth * 0.15;

    /// <summary>
    /// The body width plus 15% spacing; at zoom 1 this is 12 + 1.8 = 13.8 px.
    /// </summary>
    public double TotalCandleWidth
        => CandleWidth + CandleSpacing;
    /// <summary>
    /// Space kept below and to the right of the plot area for the axis labels.
    /// </summary>
    public static double BottomMargin => 28;
    public static double RightMargin => 70;
}
