/*
 * Draws the right axis line and nine price labels, one at each eighth of the area's height,
 * running from the highest price at the top to the lowest at the bottom.
 */
using Avalonia;
using Avalonia.Media;
using System.Globalization;

namespace CYSAREN.ChartEngine.Rendering;

public class PriceAxisRenderer
{
    private readonly Pen axisPen =
        new Pen(
            new SolidColorBrush(
                Color.Parse("#4B5563")),
            1);

    private readonly Typeface font =
        new Typeface(
            "Segoe UI",
            FontStyle.Normal,
            FontWeight.Normal,
            FontStretch.Normal);

    public void Draw(
        DrawingContext dc,
        Rect area,
        decimal min,
        decimal max)
    {
        dc.DrawLine(
            axisPen,
            new Point(
                area.Right,
                area.Top),
            new Point(
                area.Right,
                area.Bottom));

        for (int i = 0; i <= 8; i++)
        {
            double y =
                area.Top +
                area.Height * i / 8.0;

            // Example: min 90 and max 110 give 110 at i 0, 100 at i 4 and 90 at i 8.
            decimal price =
                max -
                (max - min) * (decimal)i / 8m;

            // N2 with the invariant culture gives two decimals and comma group separators, such as
            // 1,234.50.
            var text =
                new FormattedText(
                    price.ToString("N2"),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    font,
                    11,
                    Brushes.LightGray);

            // Labels start 8 px right of the axis and are raised 8 px to sit roughly centered on
            // the grid line.
            dc.DrawText(
                text,
                new Point(
                    area.Right + 8,
                    y - 8));
        }
    }
}
