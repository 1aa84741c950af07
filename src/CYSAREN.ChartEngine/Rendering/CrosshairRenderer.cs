/*
 * Draws a horizontal and a vertical line through Position across the given area, only while
 * Visible is set. The control sets Position with x snapped to the hovered candle's center and y at
 * the pointer.
 */
using Avalonia;
using Avalonia.Media;

namespace CYSAREN.ChartEngine.Rendering;

public class CrosshairRenderer
{
    public bool Visible { get; set; }
    public Point Position { get; set; }

    private readonly Pen crossPen =
        new Pen(
            new SolidColorBrush(
                Color.Parse("#D4AF37")),
            1);

    public void Draw(
        DrawingContext context,
        Rect area)
    {
        if (!Visible)
            return;

        // horizontal
        context.DrawLine(
            crossPen,
            new Point(
                area.Left,
                Position.Y),
            new Point(
                area.Right,
                Position.Y));

        // vertical
        context.DrawLine(
            crossPen,
            new Point(
                Position.X,
                area.Top),
            new Point(
                Position.X,
                area.Bottom));
    }
}
