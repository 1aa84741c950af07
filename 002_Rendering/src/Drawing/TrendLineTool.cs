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
        var rect =
            new Rect(Start, End)
                .Inflate(6);

        return rect.Contains(p);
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
