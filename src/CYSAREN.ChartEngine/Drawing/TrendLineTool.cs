/*
 * Implements a draggable line segment held in control pixel coordinates. It draws itself with gold
 * endpoint handles when selected, reports hits within 6 px of the segment, and shifts both ends by
 * a drag delta.
 */
using Avalonia;
using Avalonia.Media;
using System;

namespace CYSAREN.ChartEngine.Drawing;

public class TrendLineTool(): IDrawingTool
{
    public bool Visible { get; set; } = true;

    public bool Selected { get; set; }

    public Point Start { get; set; }

    public Point End { get; set; }

    public Color Color { get; set; } =
        Color.Parse("#4FA3FF");

    public double Thickness { get; set; } = 2;

    public void Draw(
        DrawingContext dc)
    {
        if (!Visible)
            return;

        var pen =
            new Pen(
                new SolidColorBrush(Color),
                Thickness);

        dc.DrawLine(
            pen,
            Start,
            End);

        if (Selected)
        {
            dc.DrawEllipse(
                Brushes.Gold,
                null,
                Start,
                5,
                5);

            dc.DrawEllipse(
                Brushes.Gold,
                null,
                End,
                5,
                5);
        }
    }

    public bool HitTest(Point p)
    {
        // Distance from the point to the segment (its nearest point), at most 6 px
        Vector d = End - Start;

        Vector v = p - Start;

        double lengthSquared = d * d;

        // t is where p projects onto the segment, clamped to its ends. Example: Start (0,0), End
        // (10,0) and p (5,3) give t = 0.5, nearest point (5,0) and distance 3, which is a hit. A
        // zero-length line falls back to the distance from Start.
        double t =
            lengthSquared == 0
                ? 0
                : Math.Clamp(v * d / lengthSquared, 0, 1);

        return Point.Distance(p, Start + d * t) <= 6;
    }

    public void Move(Vector delta)
    {
        Start =
            new Point(
                Start.X + delta.X,
                Start.Y + delta.Y);

        End =
            new Point(
                End.X + delta.X,
                End.Y + delta.Y);
    }
}
