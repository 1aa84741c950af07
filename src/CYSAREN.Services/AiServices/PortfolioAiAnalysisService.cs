using System.Globalization;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AiServices;

/// <summary>Análisis de cartera con IA.</summary>
public sealed class PortfolioAiAnalysisService
{
    /// <summary>
    /// Línea de dividendos para el prompt de la IA: rentabilidad, dividendo anual, payout y fecha
    /// ex-dividendo de los proveedores de mercado y, del análisis de dividendos, el próximo pago, el
    /// último cobrado y el patrón de pagos. <paramref name="price"/> sirve para calcular la
    /// rentabilidad cuando el proveedor no la da. Vacía si no hay ningún dato.
    /// </summary>
    public static string DescribeDividendData(AssetDividendData? dividendData, AssetDividendAnalysis? dividendAnalysis, decimal price)
    {
        // Each piece of data adds one fragment. The fragments are joined with "; " and a single
        // period is added at the end.
        var parts = new List<string>();
        var today = DateTime.Today;

        if (dividendData is not null && dividendData.HasData)
        {
            // Yield is a fraction. When the provider gives none it is derived from the annual
            // rate, for example 2 / 50 = 0.04, shown as "4.00 %". A price of zero or less leaves
            // it null.
            var yield = dividendData.DividendYield
                        ?? (dividendData.DividendRate is { } rate && price > 0 ? rate / price : null);
            if (dividendData.DividendRate is { } annual)
                parts.Add($"dividendo anual {annual.ToString("0.####", CultureInfo.InvariantCulture)} por acción");
            if (yield is { } y)
                parts.Add($"rentabilidad por dividendo {(y * 100m).ToString("0.00", CultureInfo.InvariantCulture)} %");
            if (dividendData.PayoutRatio is { } payout)
                parts.Add($"payout {(payout * 100m).ToString("0", CultureInfo.InvariantCulture)} %");
            if (dividendData.ExDividendDate is { } ex)
                parts.Add(ex.Date > today
                    ? $"próxima fecha ex-dividendo {ex:yyyy-MM-dd}"
                    : $"última fecha ex-dividendo {ex:yyyy-MM-dd} (ya pasada)");
        }

        if (dividendAnalysis is not null && dividendAnalysis.HasData)
        {
            // A next dividend whose Date is null or empty is skipped entirely, even if it has an
            // amount.
            if (dividendAnalysis.NextDividend is { Date: { Length: > 0 } nextDate } next)
                parts.Add($"próximo dividendo {(next.Estimated ? "estimado" : "anunciado")} el {nextDate}" +
                          (next.Amount is { } amount ? $" de {amount.ToString("0.####", CultureInfo.InvariantCulture)} por acción" : ""));
            // History is taken as newest first: the first entry with an amount is reported as the
            // last dividend.
            if (dividendAnalysis.History.FirstOrDefault(h => h.Amount is not null) is { } last)
                parts.Add($"último dividendo {last.Amount!.Value.ToString("0.####", CultureInfo.InvariantCulture)} por acción el {last.Date}");

            // Rentabilidad de los pagos de los últimos doce meses si el proveedor no la dio.
            var lastYear = dividendAnalysis.History
                .Where(h => h.Amount is not null
                            && DateTime.TryParse(h.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                            && d > today.AddYears(-1))
                .Sum(h => h.Amount!.Value);
            // The trailing-12-month yield is added only when the provider block gave nothing, so
            // the prompt never carries two competing yields. Example: 4 × 0.5 = 2 over price 80
            // gives "2.50 %".
            if (lastYear > 0 && price > 0 && dividendData?.HasData != true)
                parts.Add($"rentabilidad de los últimos 12 meses {(lastYear / price * 100m).ToString("0.00", CultureInfo.InvariantCulture)} %");
            if (!string.IsNullOrWhiteSpace(dividendAnalysis.PaymentPattern))
                parts.Add(dividendAnalysis.PaymentPattern.Trim().TrimEnd('.'));
        }

        // No data from either source gives an empty string, not a lone ".".
        return parts.Count == 0 ? "" : string.Join("; ", parts) + ".";
    }
}
