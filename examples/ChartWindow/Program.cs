using Avalonia;

namespace ChartWindow;

// Ejemplo: una ventana con el gráfico de velas. Argumentos opcionales: ruta de un CSV (Date,Open,High,Low,Close) y símbolo
public static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}
