using CYSAREN.Core.Analytics;
using CYSAREN.Services.Diagnostics;
using CYSAREN.Services.ReportServices;

// Ejemplo de la biblioteca: cartera de diagnóstico, su verificación, su rendimiento y el informe PDF.
var outputPath = args.Length > 0 ? args[0] : "informe.pdf";

var portfolio = CrashTestPortfolio.Create();
var checks = 0;
CrashTestVerification.OutputSink = _ => checks++;
CrashTestVerification.Run(portfolio);
Console.WriteLine($"Verificación de la cartera de diagnóstico: {checks} comprobaciones correctas.");

// La cartera de diagnóstico no trae cotizaciones: cada activo se valora a su último precio de operación,
// el mismo que usan sus posiciones, para que el rendimiento y el patrimonio del informe coincidan.
foreach (var position in portfolio.Positions.Where(p => p.Asset.LastPrice <= 0m))
    position.Asset.LastPrice = position.CurrentPrice;

var filter = PerformanceFilter.All();
var result = PerformanceEngine.Calculate(portfolio, filter);
var transactions = PerformanceEngine.GetFilteredTransactions(portfolio, filter);

new PortfolioReportService().Generate(portfolio, result, portfolio.Positions, transactions,
    "Todas las operaciones", outputPath);

Console.WriteLine($"Cartera «{portfolio.Name}»: {result.TransactionCount} operaciones, " +
                  $"valor de mercado {result.MarketValue:N2} €, beneficio {result.Profit:N2} €.");
Console.WriteLine($"Informe escrito en {Path.GetFullPath(outputPath)}");
