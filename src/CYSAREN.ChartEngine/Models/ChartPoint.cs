/*
 * An immutable pair of double X and Y coordinates.
 */
namespace CYSAREN.ChartEngine.Models;

public readonly struct ChartPoint
{
    public double X { get; }
    public double Y { get; }

    public ChartPoint(double x, double y)
    {
        X = x;
        Y = y;
    }
}
