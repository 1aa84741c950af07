using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform;
using CYSAREN.ChartEngine.Controls;
using CYSAREN.ChartEngine.Drawing;
using CYSAREN.ChartEngine.Models;
using CYSAREN.ChartEngine.Rendering;
using Xunit;

namespace CYSAREN.Tests;

public class ChartTests
{
    // Vela i: abre en 100+i; las pares suben 1.5, las impares bajan 1.5
    private static readonly List<Candle> Candles = Enumerable.Range(0, 60).Select(i => new Candle
    {
        Time = new DateTime(2024, 1, 1).AddDays(i),
        Open = 100 + i,
        Close = 100 + i + (i % 2 == 0 ? 1.5m : -1.5m),
        High = 100 + i + 2.5m,
        Low = 100 + i - 2.5m
    }).ToList();

    // Ventana 800x500 con el gráfico cargado; el área de velas empieza en x = 25 y cada vela ocupa 13.8 px (zoom 1)
    private static (Window Window, ChartRenderer Renderer) Open()
    {
        var chart = new ChartControl();
        chart.LoadCandles(Candles, "TST");
        var window = new Window { Width = 800, Height = 500, Content = chart };
        window.Show();
        // The renderer is read from the private "renderer" field, so renaming that field breaks
        // every test here.
        var renderer = (ChartRenderer)typeof(ChartControl)
            .GetField("renderer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(chart)!;
        return (window, renderer);
    }

    /// <summary>
    /// This is the centre of a slot at zoom 1: slot 10 → 25 + 10.5 × 13.8 = 169.9.
    /// </summary>
    private static double SlotX(int slot) => 25 + (slot + 0.5) * 13.8;

    // Colores RRGGBB presentes en el fotograma dibujado
    private static HashSet<int> FrameColors(Window window)
    {
        using var frame = window.CaptureRenderedFrame()!.Lock();
        // RowBytes / 4 counts whole pixels per row, including any row padding.
        var pixels = new int[frame.RowBytes / 4 * frame.Size.Height];
        Marshal.Copy(frame.Address, pixels, 0, pixels.Length);
        var rgba = frame.Format == PixelFormat.Rgba8888;
        // For Rgba8888 the R and B bytes are swapped to get RRGGBB; otherwise the low 24 bits
        // already hold RRGGBB.
        return pixels.Select(p => rgba ? (p & 0xFF) << 16 | p & 0xFF00 | p >> 16 & 0xFF : p & 0xFFFFFF).ToHashSet();
    }

    private static decimal HoveredOpen(Window window, ChartRenderer renderer, double x)
    {
        window.MouseMove(new Point(x, 60));
        return renderer.Info.Open;
    }

    [AvaloniaFact]
    public void Frame_DrawsCandlesAxisLabelsSmaAndTrendLine()
    {
        var (window, _) = Open();

        var colors = FrameColors(window);

        Assert.Contains(0x22C55E, colors); // vela alcista
        Assert.Contains(0xEF4444, colors); // vela bajista
        Assert.Contains(0x00BFFF, colors); // SMA(20)
        Assert.Contains(0x4FA3FF, colors); // línea de tendencia
        Assert.Contains(0xD3D3D3, colors); // etiquetas de los ejes
    }

    [AvaloniaFact]
    public void PointerMove_ShowsCrosshairAndOhlcOfHoveredCandle()
    {
        var (window, renderer) = Open();

        // y = 60 queda por encima de las velas: el gráfico recibe el puntero también donde no ha dibujado nada
        window.MouseMove(new Point(SlotX(10), 60));

        var info = renderer.Info;
        Assert.True(info.Visible);
        Assert.Equal(("TST", 110m, 112.5m, 107.5m, 111.5m), (info.Symbol, info.Open, info.High, info.Low, info.Close));
        // The change runs from open to close: 1.5 / 110 × 100 ≈ 1.36 %.
        Assert.Equal(1.5 / 110 * 100, info.ChangePct, 6);
        Assert.Contains(0x1C2533, FrameColors(window)); // panel de información dibujado
        Assert.True(renderer.Crosshair.Visible);
        Assert.Equal(new Point(SlotX(10), 60), renderer.Crosshair.Position); // la cruz, centrada en la vela
    }

    [AvaloniaFact]
    public void Wheel_ZoomsCandleWidthWithinLimits()
    {
        var (window, renderer) = Open();
        var x = SlotX(20);

        window.MouseWheel(new Point(x, 60), new Vector(0, 1));   // zoom 1.15: velas de 15.87 px
        Assert.Equal(117m, HoveredOpen(window, renderer, x));

        // A delta of 100 would go far past the limit, so the zoom must stop at 8 instead of
        // growing further.
        window.MouseWheel(new Point(x, 60), new Vector(0, 100)); // tope 8: velas de 110.4 px
        Assert.Equal(102m, HoveredOpen(window, renderer, x));

        window.MouseWheel(new Point(x, 60), new Vector(0, -100)); // tope 0.4: velas de 5.52 px
        Assert.Equal(151m, HoveredOpen(window, renderer, x));
    }

    [AvaloniaFact]
    public void Drag_PansCandlesAndStopsAtFirstCandle()
    {
        var (window, renderer) = Open();

        // arrastrar 80 px a la izquierda adelanta 10 velas
        window.MouseDown(new Point(400, 400), MouseButton.Left);
        window.MouseMove(new Point(320, 400));
        window.MouseUp(new Point(320, 400), MouseButton.Left);
        // An open of 115 in slot 5 means candle 10 is now the first one shown.
        Assert.Equal(115m, HoveredOpen(window, renderer, SlotX(5)));

        // arrastrar mucho a la derecha no pasa de la primera vela
        window.MouseDown(new Point(100, 400), MouseButton.Left);
        window.MouseMove(new Point(700, 400));
        window.MouseUp(new Point(700, 400), MouseButton.Left);
        // An open of 105 in slot 5 means candle 0 is first again, so panning stops there.
        Assert.Equal(105m, HoveredOpen(window, renderer, SlotX(5)));
    }

    [AvaloniaFact]
    public void PressDrag_SelectsAndMovesTrendLine()
    {
        var (window, renderer) = Open();
        // The chart starts with a trend line as its first drawing.
        var line = (TrendLineTool)renderer.Drawings.Items[0];

        // The drag moves both ends by (20, 100), so the line started at (180, 150) to (450, 280).
        window.MouseDown(new Point(315, 215), MouseButton.Left);
        window.MouseMove(new Point(335, 315));
        window.MouseUp(new Point(335, 315), MouseButton.Left);

        Assert.True(line.Selected);
        Assert.Equal((new Point(200, 250), new Point(470, 380)), (line.Start, line.End));

        // empty space inside the line's box does not select it; a line drawn right to left is hit on itself
        window.MouseDown(new Point(460, 260), MouseButton.Left);
        window.MouseUp(new Point(460, 260), MouseButton.Left);
        Assert.False(line.Selected);
        (line.Start, line.End) = (line.End, line.Start);
        // This press with no drag lands on the reversed line itself.
        window.MouseDown(new Point(335, 315), MouseButton.Left);
        Assert.True(line.Selected);
    }
}
