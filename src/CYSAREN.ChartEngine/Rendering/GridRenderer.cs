/*
 * Draws a fixed grid over the area: nine horizontal lines split the height into 8 bands, and
 * thirteen vertical lines split the width into 12 columns. The horizontal lines use the same
 * eighths as the price axis, so each price label sits on a line. The vertical lines do not follow
 * candles.
 */
using Avalonia.Media;

namespace CYSAREN.ChartEngine.Rendering;

public class GridRenderer
{
    private readonly Pen gridPen =
        new Pen(
            new SolidColorBrush(
                Color.Parse("#27364A")),
            1);

    public void Draw(
        DrawingContext context,
        Avalonia.Rect area)
    {
        // Horizontal lines
        for (int i = 0; i <= 8; i++)
        {
            double y =
                area.Top +
                area.Height * i / 8.0;

            context.DrawLine(
                gridPen,
                new Avalonia.Point(area.Left, y),
                new Avalonia.Point(area.Right, y));
        }

        // Vertical lines
        for (int i = 0; i <= 12; i++)
        {
            double x =
                area.Left +
                area.Width * i / 12.0;

            context.DrawLine(
                gridPen,
                new Avalonia.Point(x, area.Top),
                new Avalonia.Point(x, area.Bottom));
        }
    }
}
