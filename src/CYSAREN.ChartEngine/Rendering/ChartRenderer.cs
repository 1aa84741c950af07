/*
 * Owns the candle series, indicators, layers and drawing tools, and paints them in a fixed
 * back-to-front order on each render, so later steps cover earlier ones. The control reads and
 * writes its mouse, crosshair and info state. It calls Render with the viewport whose plot area it
 * has just set. The candle, price-axis and indicator steps all map prices from the full series'
 * low and high, so labels, candles and lines agree.
 */
using Avalonia.Media;
using CYSAREN.ChartEngine.Controls;
using CYSAREN.ChartEngine.Data;
using CYSAREN.ChartEngine.Drawing;
using CYSAREN.ChartEngine.Indicators;
using CYSAREN.ChartEngine.Layers;
using CYSAREN.ChartEngine.Models;
using CYSAREN.ChartEngine.Viewport;

namespace CYSAREN.ChartEngine.Rendering;

public class ChartRenderer
{
    private readonly GridRenderer grid =
        new GridRenderer();

    private readonly CandleRenderer candles =
        new CandleRenderer();

    private readonly ChartDataSeries data =
        new ChartDataSeries();

    private readonly AxisRenderer axis =
        new AxisRenderer();

    private readonly PriceAxisRenderer priceAxis =
        new PriceAxisRenderer();

    private readonly TimeAxisRenderer timeAxis =
        new TimeAxisRenderer();

    private readonly CrosshairRenderer crosshair =
        new CrosshairRenderer();

    public MouseState Mouse { get; } =
        new MouseState();

    private readonly ChartInfoPanel info =
        new ChartInfoPanel();

    private readonly IndicatorCollection indicators =
        new IndicatorCollection();

    private readonly LayerCollection layers =
        new LayerCollection();

    private readonly DrawingManager drawings =
        new DrawingManager();

    public DrawingManager Drawings => drawings;

    public LayerCollection Layers => layers;

    public IndicatorCollection Indicators => indicators;

    public ChartDataSeries Data => data;

    public ChartInfoPanel Info => info;

    public CrosshairRenderer Crosshair => crosshair;

    public ChartRenderer()
    {
        // Seeds 80 demo candles from an unseeded Random, so each run differs. Each candle opens at
        // the prior close and moves up to 2 either way, and its high and low reach up to 2 beyond
        // the body. Times step one day at a time from today.
        var rnd = new Random();

        decimal price = 100m;

        for (int i = 0; i < 80; i++)
        {
            decimal open = price;

            decimal close =
                price +
                (decimal)(rnd.NextDouble() - 0.5) * 4;

            decimal high =
                Math.Max(open, close) +
                (decimal)rnd.NextDouble() * 2;

            decimal low =
                Math.Min(open, close) -
                (decimal)rnd.NextDouble() * 2;

            data.Add(new Candle
            {
                Time = DateTime.Today.AddDays(i),
                Open = open,
                High = high,
                Low = low,
                Close = close
            });

            price = close;
        }

        indicators.Add(
            new SMAIndicator(20));

        // Its endpoints are fixed control pixels, not prices or candle indices.
        drawings.Add(
            new TrendLineTool
            {
                Start = new Avalonia.Point(180, 150),
                End = new Avalonia.Point(450, 280)
            });
    }

    public void Render(
        DrawingContext context,
        ChartViewport viewport)
    {
        // With no candles nothing at all is drawn, not even the grid.
        if (data.Candles.Count == 0)
            return;

        // The same 25 px inset that the candle and time-axis renderers apply themselves.
        var area =
            viewport.PlotArea
                .Deflate(25);

        grid.Draw(context, area);
        candles.Draw(context, viewport, data.Candles);
        axis.Draw(context, area);

        decimal max =
            data.Candles.Max(c => c.High);

        decimal min =
            data.Candles.Min(c => c.Low);

        priceAxis.Draw(
            context,
            area,
            min,
            max);

        timeAxis.Draw(
            context,
            viewport,
            data.Candles);
        // Indicators spread the whole series at the candles' step, shifted to the first visible candle
        var seriesArea =
            new Avalonia.Rect(
                area.Left + (0.5 - viewport.FirstVisibleCandle) * viewport.TotalCandleWidth,
                area.Top,
                data.Count * viewport.TotalCandleWidth,
                area.Height);
        // The using covers only the indicator loop, so indicators are clipped to the plot area
        // while layers and drawing tools are not. Example for the area above: a step of 13.8 and
        // first visible candle 10 put its left at area.Left − 131.1, so candle 10's point falls at
        // area.Left + 6.9. Indicators are recalculated on every render.
        using (context.PushClip(area))
        foreach (var indicator in indicators.Items)
        {
            indicator.Calculate(data.Candles);
            indicator.Draw(context, seriesArea, data.Candles);
        }

        foreach (var layer in layers.Items)
        {
            if (layer.Visible)
                layer.Render(
                    context,
                    viewport);
        }

        foreach (var tool in drawings.Items)
        {
            if (tool.Visible)
                tool.Draw(context);
        }

        crosshair.Draw(context, area);
        info.Draw(context, viewport.PlotArea);
    }

    public void LoadCandles(
        IEnumerable<Candle> candles)
    {
        // Replaces the whole series; the viewport window is left as it was.
        data.Clear();
        data.AddRange(candles);
    }
}
