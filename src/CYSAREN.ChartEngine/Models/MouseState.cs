/*
 * Pointer state shared with the renderer; CandleIndex starts at -1 before any move.
 */
namespace CYSAREN.ChartEngine.Models;

public class MouseState
{
    public double X { get; set; }
    public double Y { get; set; }

    public bool Visible { get; set; }

    public int CandleIndex { get; set; } = -1;
}
