/*
 * Sets up the Avalonia app with the dark Fluent theme and, under a desktop lifetime, opens one
 * window holding a candle chart. With two or more command-line arguments, the first is read as a
 * CSV of candles and the second is the symbol, which goes to the chart and into the window title.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using CYSAREN.ChartEngine.Controls;
using CYSAREN.ChartEngine.Models;

namespace ChartWindow;

public class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark; // el gráfico está pensado sobre fondo oscuro
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var chart = new ChartControl();
            // Args is nullable, so the empty array lets the length checks below run without a null
            // test.
            var args = desktop.Args ?? [];

            // Con CSV y símbolo se cargan esas velas; sin argumentos el gráfico queda como viene
            if (args.Length >= 2)
                chart.LoadCandles(ReadCandles(args[0]), args[1]);

            desktop.MainWindow = new Window
            {
                Title = args.Length >= 2 ? "CYSAREN Chart - " + args[1] : "CYSAREN Chart",
                Width = 1100,
                Height = 650,
                Content = chart
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    // Lee un CSV con cabecera y columnas Date,Open,High,Low,Close
    private static List<Candle> ReadCandles(string path)
    {
        var inv = CultureInfo.InvariantCulture;

        // Skip(1) drops the header and blank lines are ignored; a row with fewer than five fields,
        // or a value that fails invariant parsing, throws and aborts the whole load. Example: date
        // then 10.5,11,10,10.8 gives Open 10.5, High 11, Low 10, Close 10.8.
        return File.ReadLines(path)
            .Skip(1)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.Split(','))
            .Select(f => new Candle
            {
                Time = DateTime.Parse(f[0], inv),
                Open = decimal.Parse(f[1], inv),
                High = decimal.Parse(f[2], inv),
                Low = decimal.Parse(f[3], inv),
                Close = decimal.Parse(f[4], inv)
            })
            .ToList();
    }
}
