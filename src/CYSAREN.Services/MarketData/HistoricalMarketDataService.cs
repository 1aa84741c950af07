using System.Text.Json;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Histórico diario de precios desde el gráfico de Yahoo Finance (v8/finance/chart con period1/period2
/// e interval=1d). Sirve también para divisas con el símbolo de Yahoo, p. ej. "EURUSD=X".
/// </summary>
public sealed class HistoricalMarketDataService
{
    /// <summary>
    /// One static client serves every history request, with a 30 s timeout and a browser-style
    /// User-Agent set up in CreateClient.
    /// </summary>
    private static readonly HttpClient _http = CreateClient();

    /// <summary>
    /// Sesiones entre <paramref name="from"/> y <paramref name="to"/> (ambas incluidas), de la más antigua
    /// a la más reciente. Lista vacía si Yahoo no responde o no tiene datos.
    /// </summary>
    public async Task<IReadOnlyList<HistoricalPrice>> GetHistoryAsync(
        string ticker,
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken = default)
    {
        var prices = new List<HistoricalPrice>();
        // A null or blank ticker returns an empty list, and so does a range where to falls before
        // from.
        ticker = ticker?.Trim().ToUpperInvariant() ?? string.Empty;
        if (ticker.Length == 0 || to.Date < from.Date)
            return prices;

        var period1 = new DateTimeOffset(from.Date, TimeSpan.Zero).ToUnixTimeSeconds();
        // period2 is midnight UTC after the last day, so the whole of that day is requested. With
        // from equal to to, period2 - period1 = 86400.
        var period2 = new DateTimeOffset(to.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeSeconds();
        var url = $"https://query1.finance.yahoo.com/v8/finance/chart/{Uri.EscapeDataString(ticker)}" +
                  $"?period1={period1}&period2={period2}&interval=1d&includePrePost=false";

        try
        {
            using var response = await _http.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"Histórico Yahoo {ticker}: HTTP {(int)response.StatusCode}");
                return prices;
            }

            // Every shape check below returns the empty list instead of throwing when chart,
            // result, timestamp or quote data is absent.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (!doc.RootElement.TryGetProperty("chart", out var chart) ||
                !chart.TryGetProperty("result", out var results) ||
                results.ValueKind != JsonValueKind.Array || results.GetArrayLength() == 0)
                return prices;

            var result = results[0];
            if (!result.TryGetProperty("timestamp", out var timestamps) ||
                !result.TryGetProperty("indicators", out var indicators) ||
                !indicators.TryGetProperty("quote", out var quotes) || quotes.GetArrayLength() == 0)
                return prices;

            // Las marcas de tiempo son UTC; la fecha de la sesión es la de la bolsa (gmtoffset).
            var gmtOffset = result.TryGetProperty("meta", out var meta) &&
                            meta.TryGetProperty("gmtoffset", out var offset) &&
                            offset.ValueKind == JsonValueKind.Number
                ? offset.GetInt64()
                : 0;

            var quote = quotes[0];
            var closes = Array(quote, "close");
            var highs = Array(quote, "high");
            var lows = Array(quote, "low");
            var volumes = Array(quote, "volume");

            var i = 0;
            foreach (var ts in timestamps.EnumerateArray())
            {
                // index advances even for skipped sessions, so the close, high, low and volume
                // arrays stay aligned with the timestamps.
                var index = i++;
                var close = DecimalAt(closes, index);
                // Sessions with no numeric timestamp or no positive close are dropped.
                if (ts.ValueKind != JsonValueKind.Number || close is not > 0)
                    continue;

                // Shifting by gmtoffset before taking the date gives the exchange's session day.
                // With an offset of -18000, 02:00 UTC becomes 21:00 of the previous day.
                var date = DateTimeOffset.FromUnixTimeSeconds(ts.GetInt64() + gmtOffset).UtcDateTime.Date;
                // The shifted date can fall outside the range, partly because period2 covers an
                // extra day, so it is filtered again here.
                if (date < from.Date || date > to.Date)
                    continue;

                // Volume is null when it is missing, not a number or not an integer.
                var volume = volumes is { } v && index < v.GetArrayLength() &&
                             v[index].ValueKind == JsonValueKind.Number && v[index].TryGetInt64(out var vol)
                    ? vol
                    : (long?)null;

                prices.Add(new HistoricalPrice
                {
                    Date = date,
                    Close = close.Value,
                    High = DecimalAt(highs, index),
                    Low = DecimalAt(lows, index),
                    Volume = volume
                });
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller propagates. Any other failure, including the client
            // timeout, is logged and gives an empty result.
            throw;
        }
        catch (Exception ex)
        {
            // Sessions already collected are discarded, so a failure never returns a partial
            // history.
            Console.WriteLine($"Histórico Yahoo {ticker} ERROR: {ex.Message}");
            return new List<HistoricalPrice>();
        }

        // Sorted here so the oldest-first order does not depend on the order of the response.
        return prices.OrderBy(p => p.Date).ToList();
    }

    /// <summary>
    /// Null when the field is absent or is not an array.
    /// </summary>
    private static JsonElement? Array(JsonElement quote, string name)
        => quote.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array ? el : null;

    private static decimal? DecimalAt(JsonElement? array, int index)
    {
        if (array is not { } a || index >= a.GetArrayLength() || a[index].ValueKind != JsonValueKind.Number)
            return null;
        // Null when the index is past the end, the element is not a number, or the value does not
        // fit in a decimal.
        return a[index].TryGetDecimal(out var value) ? value : null;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (CYSAREN Investor Suite)");
        return client;
    }
}
