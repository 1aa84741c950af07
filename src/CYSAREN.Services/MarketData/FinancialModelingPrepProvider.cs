using System.Globalization;
using System.Text.Json;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Datos fundamentales desde Financial Modeling Prep (perfil, ratios TTM, cuenta de resultados,
/// consenso de analistas y precio objetivo). Primera opción de RefreshFundamentalsAsync y del
/// análisis de activos; Alpha Vantage queda como respaldo.
/// </summary>
public sealed class FinancialModelingPrepProvider
{
    private const string BaseUrl = "https://financialmodelingprep.com/api";

    private readonly MarketHttpClient _http = new();

    public string Name => "Financial Modeling Prep";

    public async Task<AssetMarketSnapshot?> GetFundamentalSnapshotAsync(string ticker)
    {
        // Without a key the method returns before making any request.
        var apiKey = ProviderKeyService.Instance.GetKey(Name);

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Console.WriteLine("FMP Fundamentals: sin clave configurada en Configuración, omitido.");
            return null;
        }

        if (string.IsNullOrWhiteSpace(ticker))
            return null;

        // The ticker is trimmed, upper-cased and escaped once. The same symbol is used in both
        // path and query positions.
        var symbol = Uri.EscapeDataString(ticker.Trim().ToUpperInvariant());

        try
        {
            // Sin perfil el símbolo no se reconoce (FMP responde con una lista vacía).
            var profile = await GetFirstAsync($"/v3/profile/{symbol}?apikey={apiKey}");
            if (profile is not { } p)
            {
                Console.WriteLine($"FMP Fundamentals: '{ticker}' no reconocido.");
                return null;
            }

            // The four requests run one after another. Any exception from them (HTTP or JSON)
            // abandons the whole snapshot through the catch below.
            var ratios = await GetFirstAsync($"/v3/ratios-ttm/{symbol}?apikey={apiKey}");
            var income = await GetArrayAsync($"/v3/income-statement/{symbol}?limit=2&apikey={apiKey}");
            var grades = await GetFirstAsync($"/v4/upgrades-downgrades-consensus?symbol={symbol}&apikey={apiKey}");
            var target = await GetFirstAsync($"/v4/price-target-consensus?symbol={symbol}&apikey={apiKey}");

            // "range" = "mínimo52-máximo52".
            var range = (GetString(p, "range") ?? "").Split('-', 2);
            // revenue[0] is treated as the latest year and revenue[1] as the prior one. For
            // example, 110 over 100 gives 0.10, a fraction rather than a percent. It stays null
            // unless both years exist and the prior one is positive.
            var revenue = income.Select(e => GetDecimal(e, "revenue")).ToList();

            // range splits into at most two parts, so "150.2-198.7" gives a low of 150.2 and a
            // high of 198.7. Without a dash, both are null.
            var financials = new AssetFinancialHighlights
            {
                MarketCap = GetDecimal(p, "mktCap"),
                TrailingPE = GetDecimal(ratios, "peRatioTTM"),
                PriceToBook = GetDecimal(ratios, "priceToBookRatioTTM"),
                Beta = GetDecimal(p, "beta"),
                ProfitMargin = GetDecimal(ratios, "netProfitMarginTTM"),
                ReturnOnEquity = GetDecimal(ratios, "returnOnEquityTTM"),
                RevenueGrowth = revenue.Count == 2 && revenue[0] is { } r0 && revenue[1] is > 0 ? r0 / revenue[1]!.Value - 1 : null,
                Ebitda = income.Count > 0 ? GetDecimal(income[0], "ebitda") : null,
                FiftyTwoWeekLow = range.Length == 2 ? Parse(range[0]) : null,
                FiftyTwoWeekHigh = range.Length == 2 ? Parse(range[1]) : null
            };

            // A lastDiv of zero or below is treated as no dividend and left null.
            var dividends = new AssetDividendData
            {
                DividendYield = GetDecimal(ratios, "dividendYielTTM"),
                DividendRate = GetDecimal(p, "lastDiv") is > 0 and var d ? d : null,
                PayoutRatio = GetDecimal(ratios, "payoutRatioTTM")
            };

            // A consensus is only built when at least one of the two v4 responses returned a row.
            AssetAnalystConsensus? consensus = null;
            if (grades is not null || target is not null)
            {
                // Missing counts read as 0. The key order fixes votes[0..4] as StrongBuy through
                // StrongSell, and a zero total leaves NumberOfAnalystOpinions null.
                var votes = new[] { "strongBuy", "buy", "hold", "sell", "strongSell" }
                    .Select(k => (int)(GetDecimal(grades, k) ?? 0)).ToArray();
                // "Strong Buy" → "strongBuy", como las claves de Yahoo.
                var label = grades is { } gr ? GetString(gr, "consensus")?.Replace(" ", "") : null;
                consensus = new AssetAnalystConsensus
                {
                    RecommendationKey = string.IsNullOrEmpty(label) ? null : char.ToLowerInvariant(label[0]) + label[1..],
                    NumberOfAnalystOpinions = votes.Sum() > 0 ? votes.Sum() : null,
                    TargetMeanPrice = GetDecimal(target, "targetConsensus"),
                    TargetHighPrice = GetDecimal(target, "targetHigh"),
                    TargetLowPrice = GetDecimal(target, "targetLow"),
                    StrongBuy = votes[0],
                    Buy = votes[1],
                    Hold = votes[2],
                    Sell = votes[3],
                    StrongSell = votes[4]
                };
            }

            Console.WriteLine($"✅ FMP Fundamentals | {ticker}");

            // Dividends and Financials are dropped when HasData is false. Consensus is kept even
            // if every count is zero.
            return new AssetMarketSnapshot
            {
                Consensus = consensus,
                Dividends = dividends.HasData ? dividends : null,
                Financials = financials.HasData ? financials : null
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"FMP Fundamentals ERROR: {ex.Message}");
            return null;
        }
    }

    private async Task<List<JsonElement>> GetArrayAsync(string pathAndQuery)
    {
        // A non-array root, such as an error object, yields an empty list instead of throwing.
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(BaseUrl + pathAndQuery));
        // Each element is cloned because the JsonDocument is disposed when this method returns.
        return doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList()
            : [];
    }

    private async Task<JsonElement?> GetFirstAsync(string pathAndQuery)
    {
        var items = await GetArrayAsync(pathAndQuery);
        return items.Count > 0 ? items[0] : null;
    }

    private static string? GetString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Accepts JSON numbers or numeric strings. A number that does not fit in a decimal, and any
    /// other value kind, gives null.
    /// </summary>
    private static decimal? GetDecimal(JsonElement? e, string name)
    {
        if (e is not { } el || !el.TryGetProperty(name, out var v))
            return null;
        if (v.ValueKind == JsonValueKind.Number)
            return v.TryGetDecimal(out var d) ? d : null;
        return v.ValueKind == JsonValueKind.String ? Parse(v.GetString()) : null;
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture, so "1,234.5" parses as 1234.5 and surrounding
    /// whitespace is trimmed first.
    /// </summary>
    private static decimal? Parse(string? text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
}
