using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// A single data point from a FRED series (the Federal Reserve Bank of St. Louis's
/// public macroeconomic database) — e.g. SeriesId "DGS10" is the 10-Year Treasury
/// Constant Maturity Rate, Value is its most recent published yield in percent,
/// Date when that observation corresponds to.
/// </summary>
public sealed class FredObservation
{
    public string SeriesId { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public decimal Value { get; set; }
}

/// <summary>
/// Thin client over FRED's public "Series Observations" API
/// (https://fred.stlouisfed.org/docs/api/) — gives the actual US interest-rate
/// context for AI prompts, kept current instead of a hardcoded guess.
/// The key is read from ProviderKeyService under the "FRED" entry.
/// </summary>
public sealed class FredDataService
{
    public const string ProviderName = "FRED";
    private readonly MarketHttpClient _http = new MarketHttpClient();

    // Process-wide singleton.
    private static readonly FredDataService _instance = new();
    public static FredDataService Instance => _instance;

    /// <summary>
    /// The private constructor forces every caller through Instance.
    /// </summary>
    private FredDataService() { }

    /// <summary>
    /// The key is looked up on every access rather than stored here.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ProviderKeyService.Instance.GetKey(ProviderName));

    /// <summary>
    /// Well-known FRED series IDs this app actually uses — kept as constants so
    /// nobody has to memorize strings like "CPIAUCSL" at every call site.
    /// </summary>
    public static class Series
    {
        /// <summary>Effective Federal Funds Rate (daily, %) — the Fed's official policy rate.</summary>
        public const string FedFundsRate = "DFF";
        /// <summary>10-Year Treasury Constant Maturity Rate (daily, %).</summary>
        public const string Treasury10Y = "DGS10";
        /// <summary>3-Month Treasury Constant Maturity Rate (daily, %).</summary>
        public const string Treasury3M = "DGS3MO";
        /// <summary>Consumer Price Index for All Urban Consumers (monthly, index level — not a % rate).</summary>
        public const string CpiUs = "CPIAUCSL";
        /// <summary>Unemployment Rate (monthly, %).</summary>
        public const string UnemploymentRate = "UNRATE";
    }

    /// <summary>
    /// Latest published observation for a given FRED series, or null if FRED
    /// isn't configured/reachable/the series has no recent (non-missing) value —
    /// callers should treat null as "no data" and fall back to omitting that
    /// context line entirely, never to a fabricated number presented as real.
    /// </summary>
    public async Task<FredObservation?> GetLatestObservationAsync(string seriesId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(seriesId)) return null;
        var key = ProviderKeyService.Instance.GetKey(ProviderName);
        if (string.IsNullOrWhiteSpace(key))
        {
            Console.WriteLine("FRED: sin clave configurada (Configuración → Conexiones).");
            return null;
        }

        // sort_order=desc with limit=10 fetches only the ten newest rows. If all ten are ".", the
        // method returns null even when older values exist.
        var url = $"https://api.stlouisfed.org/fred/series/observations?series_id={Uri.EscapeDataString(seriesId)}&api_key={Uri.EscapeDataString(key)}&file_type=json&sort_order=desc&limit=10";
        try
        {
            using var doc = JsonDocument.Parse(await _http.GetStringAsync(url, cancellationToken));
            if (!doc.RootElement.TryGetProperty("observations", out var observations) ||
                observations.ValueKind != JsonValueKind.Array)
            {
                Console.WriteLine($"FRED: respuesta sin 'observations' para '{seriesId}'.");
                return null;
            }

            // Sorted newest-first (sort_order=desc) — walk until we find one with an
            // actual value; FRED pads days without a published reading (weekends,
            // holidays) with "." instead of just omitting the date.
            foreach (var obs in observations.EnumerateArray())
            {
                // A non-string date or value makes GetString throw. That drops the whole lookup
                // through the catch, rather than skipping just that row.
                var dateRaw = obs.TryGetProperty("date", out var dateEl) ? dateEl.GetString() : null;
                var valueRaw = obs.TryGetProperty("value", out var valueEl) ? valueEl.GetString() : null;

                if (string.IsNullOrWhiteSpace(valueRaw) || valueRaw == ".") continue;
                // Parsing uses the invariant culture and no DateTimeStyles, so the resulting
                // DateTime has Kind Unspecified.
                if (!DateTime.TryParse(dateRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) continue;
                if (!decimal.TryParse(valueRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)) continue;

                return new FredObservation { SeriesId = seriesId, Date = date, Value = value };
            }

            Console.WriteLine($"FRED: sin observaciones con dato para '{seriesId}' en las últimas 10 fechas.");
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"FRED ERROR ({seriesId}): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Builds a single prompt-ready sentence describing the US macro anchors the
    /// analysis prompts need — the Fed funds rate, the 10-Year Treasury yield and
    /// the CPI level — or empty string if FRED isn't configured/reachable,
    /// which callers treat as "omit the line entirely rather than guess".
    /// </summary>
    public async Task<string> BuildMacroContextLineAsync(CancellationToken cancellationToken = default)
    {
        // Returns before any request when no key is set.
        if (!IsConfigured) return string.Empty;

        // The three lookups run in sequence and fail independently. A series that returns null
        // only drops its own part of the sentence.
        var fedFunds = await GetLatestObservationAsync(Series.FedFundsRate, cancellationToken);
        var treasury10Y = await GetLatestObservationAsync(Series.Treasury10Y, cancellationToken);
        var cpi = await GetLatestObservationAsync(Series.CpiUs, cancellationToken);

        var parts = new List<string>();
        // The N2 and N1 formats use the current thread culture. Under es-ES, 5.33 prints as
        // "5,33".
        if (fedFunds is not null) parts.Add($"tipo de interés oficial de la Fed {fedFunds.Value:N2}% " +
                                             $"({fedFunds.Date:dd/MM/yyyy})");
        if (treasury10Y is not null) parts.Add($"bono del Tesoro de EE.UU. a 10 años {treasury10Y.Value:N2}% " +
                                                $"({treasury10Y.Date:dd/MM/yyyy})");
        // CPIAUCSL is a price INDEX LEVEL, not a percentage (unlike the two
        // rates above) — name the unit explicitly rather than leaving it implied.
        if (cpi is not null) parts.Add($"índice de precios al consumo de EE.UU. {cpi.Value:N1} " +
                                        $"({cpi.Date:MM/yyyy} — es el índice, no la variación " +
                                        $"interanual)");

        // If no series returned data, the result is the same empty string as the unconfigured
        // case.
        if (parts.Count == 0) return string.Empty;

        return "Contexto macro real (FRED, Reserva Federal de St. Louis): " +
               string.Join("; ", parts) +
               ". Tenlo en cuenta para el riesgo/atractivo relativo (p. ej. tipos altos penalizan a " +
               "valores de crecimiento/alta duración), pero no lo repitas como si fuera un dato " +
               "del propio valor analizado.";
    }
}
