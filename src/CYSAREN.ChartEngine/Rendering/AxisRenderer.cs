/*
 * Draws the right and bottom edges of the given area as the vertical and horizontal axis lines,
 * with one pen built once and reused.
 */
using Avalonia;
using Avalonia.Media;

namespace CYSAREN.ChartEngine.Rendering;

public class AxisRenderer
{
    private readonly Pen axisPen =
        new Pen(
            new SolidColorBrush(Color.Parse("#4B5563")),
            1);

    public void Draw(DrawingContext context, Rect area)
    {
        // Vertical axis
        context.DrawLine(
            axisPen,
            new Point(area.Right, area.Top),
            new Point(area.Right, area.Bottom));

        // Horizontal axis
        context.DrawLine(
            axisPen,
            new Point(area.Left, area.Bottom),
            new Point(area.Right, area.Bottom));
    }
}
