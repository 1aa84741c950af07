/*
 * Contract for chart drawing objects: visibility, selection, painting, hit-testing a point and
 * moving by an offset.
 */
using Avalonia;
using Avalonia.Media;

namespace CYSAREN.ChartEngine.Drawing;

public interface IDrawingTool
{
    bool Visible { get; set; }

    bool Selected { get; set; }

    void Draw(DrawingContext context);

    bool HitTest(Point point);

    void Move(Vector delta);
}
