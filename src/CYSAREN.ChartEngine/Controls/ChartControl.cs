/*
 * Hosts the interactive chart. Each render sizes the viewport's plot area from the control bounds
 * and hands drawing to one renderer. The pointer handlers change that shared viewport and the
 * renderer's mouse, crosshair, info and drawing-tool state, then request a redraw. The wheel
 * zooms, a press selects a drawing tool under the pointer, a move tracks the hovered candle and
 * drags either the selected tool or the candle window, and a release ends the drag. Pointer math
 * reads the plot area set by the last render, so it relies on Render having run once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using CYSAREN.ChartEngine.Rendering;
using CYSAREN.ChartEngine.Viewport;

namespace CYSAREN.ChartEngine.Controls;

public class ChartControl : Control
{
    /// <summary>
    /// Tool picked by the last press; while it is set, a drag moves the tool instead of panning.
    /// </summary>
    private Drawing.IDrawingTool? selectedTool;
    private bool dragging;
    /// <summary>
    /// Pointer position at the last applied drag step; drag deltas are measured from here.
    /// </summary>
    private Point lastMouse;
    private readonly ChartRenderer renderer = new();
    private readonly ChartViewport viewport = new();
    private string symbol = "AAPL";

    public ChartControl()
    {
        ClipToBounds = true;

        PointerWheelChanged += ChartWheel;
        PointerMoved += ChartMove;
        PointerPressed += ChartPressed;
        PointerReleased += ChartReleased;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size)); // receives the pointer over the whole area

        // Recomputed on every render so the plot follows resizes, with the margins leaving room on
        // the right and bottom for price and time labels. This must come before the renderer call,
        // which reads it.
        viewport.PlotArea =
            new Rect(Bounds.Size)
                .Deflate(new Thickness(0, 0, ChartViewport.RightMargin, ChartViewport.BottomMargin));

        renderer.Render(context, viewport);
    }

    // Loads a symbol's candles into the chart and redraws it
    public void LoadCandles(IEnumerable<Models.Candle> candles, string symbol)
    {
        this.symbol = symbol;
        renderer.LoadCandles(candles);
        InvalidateVisual();
    }

    private void ChartWheel(object? sender, PointerWheelEventArgs e)
    {
        // A wheel notch with Delta.Y of 1 adds 0.15. The result is held between 0.4 and 8, so
        // candle bodies span 4.8 to 96 px.
        viewport.ZoomX += e.Delta.Y * 0.15;

        if (viewport.ZoomX < 0.4)
            viewport.ZoomX = 0.4;

        if (viewport.ZoomX > 8)
            viewport.ZoomX = 8;

        InvalidateVisual();
    }

    private void ChartMove(
    object? sender,
    PointerEventArgs e)
    {
        var point =
            e.GetPosition(this);

        renderer.Crosshair.Visible = true;

        // Matches the 25 px inset the renderers apply to the plot area, so pointer positions line
        // up with the drawn candles.
        double leftPadding = 25;

        double localX =
            point.X - viewport.PlotArea.Left - leftPadding;

        // Example: a step of 13.8, first visible candle 10 and localX 30 give 10 + (int)2.17 =
        // candle 12; the cast truncates toward zero.
        int candleIndex =
            viewport.FirstVisibleCandle +
            (int)(localX / viewport.TotalCandleWidth);

        renderer.Info.Visible = true;

        // Outside the data the panel keeps the values of the last hovered candle.
        if (candleIndex >= 0 &&
            candleIndex < renderer.Data.Candles.Count)
        {
            var candle =
                renderer.Data.Candles[candleIndex];

            renderer.Info.Symbol = symbol;
            renderer.Info.Open = candle.Open;
            renderer.Info.High = candle.High;
            renderer.Info.Low = candle.Low;
            renderer.Info.Close = candle.Close;

            renderer.Info.ChangePct =
                (double)((candle.Close - candle.Open) / candle.Open * 100);
        }

        renderer.Mouse.Visible = true;
        renderer.Mouse.CandleIndex = candleIndex;

        // Snaps the crosshair to the hovered candle's center; with the numbers above it lands at
        // Left + 25 + 2.5 × 13.8.
        renderer.Mouse.X =
            viewport.PlotArea.Left +
            leftPadding +
            (candleIndex -
             viewport.FirstVisibleCandle +
             0.5) *
            viewport.TotalCandleWidth;

        renderer.Mouse.Y = point.Y;
        renderer.Crosshair.Position = new Point(renderer.Mouse.X, renderer.Mouse.Y);

        if (dragging)
        {
            if (selectedTool != null)
            {
                var now = e.GetPosition(this);

                var delta =
                    now - lastMouse;

                selectedTool.Move(delta);

                lastMouse = now;

                InvalidateVisual();
            }
            else
            {
                // Panning: each 8 px of horizontal drag shifts the window one candle, and dragging
                // right shows earlier candles. A 20 px drag gives (int)2.5 = 2. lastMouse moves
                // only once a step applies, so small motions add up.
                double delta =
                    point.X - lastMouse.X;

                if (Math.Abs(delta) > 8)
                {
                    viewport.FirstVisibleCandle -=
                        (int)(delta / 8);

                    // Keeps the window from starting before the first candle.
                    if (viewport.FirstVisibleCandle < 0)
                        viewport.FirstVisibleCandle = 0;

                    lastMouse = point;
                }
            }
        }

        InvalidateVisual();
    }

    private void ChartPressed(object? sender, PointerPressedEventArgs e)
    {
        dragging = true;
        lastMouse = e.GetPosition(this);
        selectedTool = null;
        // Every tool is deselected first and any tool hit is marked selected. When several are
        // hit, the last one in list order becomes the dragged tool.
        foreach (var tool in renderer.Drawings.Items)
        {
            tool.Selected = false;

            if (tool.HitTest(lastMouse))
            {
                tool.Selected = true;

                selectedTool = tool;
            }
        }

        InvalidateVisual();
    }

    private void ChartReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Hiding the crosshair here lasts only until the next move, which shows it again.
        dragging = false;
        renderer.Mouse.Visible = false;
        renderer.Crosshair.Visible = false;
        selectedTool = null;
        InvalidateVisual();
    }
}
