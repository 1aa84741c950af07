/*
 * Contract for chart layers that can be shown or hidden, render against a viewport and expose a
 * ZIndex.
 */
using Avalonia.Media;
using CYSAREN.ChartEngine.Viewport;

namespace CYSAREN.ChartEngine.Layers;

public interface IChartLayer
{
    bool Visible { get; set; }

    int ZIndex { get; }

    void Render(
        DrawingContext context,
        ChartViewport viewport);
}
