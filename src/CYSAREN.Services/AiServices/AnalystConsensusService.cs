/*
 * Fetches one Yahoo Finance quoteSummary response for a ticker and turns its four modules into the
 * consensus, dividend and financial blocks of an AssetMarketSnapshot. A missing module, a missing
 * field or a wrongly typed value becomes null rather than an error, and a block with no data is
 * replaced by null as a whole. A failed status, an empty result or an exception gives a null
 * snapshot, and exceptions are written to the console.
 */
using System.Text.Json;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AiServices;

/// <summary>
/// Consenso real de analistas, dividendos y métricas financieras de un valor desde Yahoo Finance
/// (quoteSummary: financialData, recommendationTrend, summaryDetail, defaultKeyStatistics).
/// </summary>
public sealed class AnalystConsensusService
{
    /// <summary>
    /// One shared client with a 20-second timeout serves every call, so connections are reused
    /// instead of being opened per request.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Datos del valor, o null si Yahoo no lo conoce o la llamada falla.</summary>
    public async Task<AssetMarketSnapshot?> GetMarketSnapshotAsync(string ticker, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ticker)) return null;
        // Trimmed so surrounding spaces never reach the URL; the key is also escaped below, so
        // symbols with characters such as ^ or = stay in one path segment.
        var key = ticker.Trim();

        try
        {
            var url = $"https://query1.finance.yahoo.com/v10/finance/quoteSummary/{Uri.EscapeDataString(key)}" +
                      "?modules=financialData,recommendationTrend,summaryDetail,defaultKeyStatistics";
            using var response = await _http.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (!doc.RootElement.TryGetProperty("quoteSummary", out var summary)
                || !summary.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
                return null;

            var root = result[0];
            var financial = Module(root, "financialData");
            var detail = Module(root, "summaryDetail");
            var statistics = Module(root, "defaultKeyStatistics");

            // Stays a default element whose kind is not Object when the trend is absent, so Raw
            // returns null and all five vote counts fall back to 0.
            JsonElement trend = default;
            if (Module(root, "recommendationTrend") is { } rt && rt.TryGetProperty("trend", out var periods)
                && periods.ValueKind == JsonValueKind.Array && periods.GetArrayLength() > 0)
                trend = periods[0]; // periodo "0m": el mes en curso

            // The recommendation key is kept only when it is a JSON string; the numeric counts are
            // truncated to int, so 12.0 becomes 12.
            var consensus = new AssetAnalystConsensus
            {
                RecommendationKey = financial is { } f && f.TryGetProperty("recommendationKey", out var k) && k.ValueKind == JsonValueKind.String
                    ? k.GetString() : null,
                RecommendationMean = Raw(financial, "recommendationMean"),
                NumberOfAnalystOpinions = (int?)Raw(financial, "numberOfAnalystOpinions"),
                TargetMeanPrice = Raw(financial, "targetMeanPrice"),
                TargetHighPrice = Raw(financial, "targetHighPrice"),
                TargetLowPrice = Raw(financial, "targetLowPrice"),
                StrongBuy = (int)(Raw(trend, "strongBuy") ?? 0),
                Buy = (int)(Raw(trend, "buy") ?? 0),
                Hold = (int)(Raw(trend, "hold") ?? 0),
                Sell = (int)(Raw(trend, "sell") ?? 0),
                StrongSell = (int)(Raw(trend, "strongSell") ?? 0),
            };

            // Read as Unix seconds; the cast drops any fraction, and only the UTC calendar date is
            // kept.
            var exDividend = Raw(detail, "exDividendDate");
            var dividends = new AssetDividendData
            {
                DividendYield = Raw(detail, "dividendYield"),
                DividendRate = Raw(detail, "dividendRate"),
                PayoutRatio = Raw(detail, "payoutRatio"),
                ExDividendDate = exDividend is { } ex ? DateTimeOffset.FromUnixTimeSeconds((long)ex).UtcDateTime.Date : null,
            };

            // ForwardPE and Beta try summaryDetail first and fall back to defaultKeyStatistics
            // when the first source gives null.
            var financials = new AssetFinancialHighlights
            {
                MarketCap = Raw(detail, "marketCap"),
                TrailingPE = Raw(detail, "trailingPE"),
                ForwardPE = Raw(detail, "forwardPE") ?? Raw(statistics, "forwardPE"),
                PriceToBook = Raw(statistics, "priceToBook"),
                Beta = Raw(detail, "beta") ?? Raw(statistics, "beta"),
                ProfitMargin = Raw(financial, "profitMargins"),
                ReturnOnEquity = Raw(financial, "returnOnEquity"),
                RevenueGrowth = Raw(financial, "revenueGrowth"),
                DebtToEquity = Raw(financial, "debtToEquity"),
                Ebitda = Raw(financial, "ebitda"),
                FreeCashflow = Raw(financial, "freeCashflow"),
                FiftyTwoWeekHigh = Raw(detail, "fiftyTwoWeekHigh"),
                FiftyTwoWeekLow = Raw(detail, "fiftyTwoWeekLow"),
            };

            // Consensus is kept when TotalAnalysts is above zero or a recommendation key exists;
            // Dividends and Financials rely on their own HasData.
            return new AssetMarketSnapshot
            {
                Consensus = consensus.TotalAnalysts > 0 || consensus.RecommendationKey is not null ? consensus : null,
                Dividends = dividends.HasData ? dividends : null,
                Financials = financials.HasData ? financials : null,
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Consenso de analistas de Yahoo para {key}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the property only when it is a JSON object, so an array or a null under a module
    /// name counts as missing.
    /// </summary>
    private static JsonElement? Module(JsonElement root, string name) =>
        root.TryGetProperty(name, out var module) && module.ValueKind == JsonValueKind.Object ? module : null;

    // Yahoo da los números como {"raw": 0.0051, "fmt": "0.51%"} (o, a veces, el número directamente).
    private static decimal? Raw(JsonElement? parent, string name)
    {
        // A null parent, a non-object parent or an absent name all give null.
        if (parent is not { ValueKind: JsonValueKind.Object } p || !p.TryGetProperty(name, out var value)) return null;
        // Unwraps {"raw": …} objects; an object without raw gives null, and a bare number passes
        // straight through.
        if (value.ValueKind == JsonValueKind.Object && !value.TryGetProperty("raw", out value)) return null;
        // A string, such as the fmt text, or a number too large for decimal gives null.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) ? number : null;
    }
}
