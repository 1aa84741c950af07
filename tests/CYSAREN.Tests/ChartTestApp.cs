using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(CYSAREN.Tests.ChartTestApp))]

namespace CYSAREN.Tests;

// Aplicación Avalonia sin pantalla para las pruebas del gráfico: dibuja con Skia para poder capturar fotogramas
public class ChartTestApp
{
    /// <summary>
    /// UseHeadlessDrawing = false makes Skia actually render, which CaptureRenderedFrame needs in
    /// order to return pixels. The Fluent theme gives Window its template.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterSetup(b => b.Instance!.Styles.Add(new FluentTheme()));
}
