/*
 * Gets real-time quotes and dividend history from the EOD Historical Data REST API behind
 * IMarketDataProvider. Each call looks up the API key in ProviderKeyService by Name, turns the
 * ticker into an exchange-qualified symbol with ToEodHdSymbol, downloads JSON through
 * MarketHttpClient, and reads fields with helpers that accept either JSON numbers or numeric
 * strings. Any exception is written to the console and becomes null or an empty list, so callers
 * never see a throw. The single-value lookups at the end of the class always return null.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using CYSAREN.Domain.Entities;
using System;

namespace CYSAREN.Services.MarketData;

public sealed class EodHdProvider :
    IMarketDataProvider
{
    private readonly MarketHttpClient _http =
        new MarketHttpClient();

    /// <summary>
    /// Name also serves as the lookup key in ProviderKeyService, so changing this text changes
    /// which key is found.
    /// </summary>
    public string Name => "EOD Historical Data";

    public int Priority => 20;

    public bool IsEnabled => true;

    /// <summary>
    /// Availability only checks that a key exists and makes no network call, so a key that is wrong
    /// or expired still counts as available.
    /// </summary>
    public Task<bool> IsAvailableAsync()
    {
        var key =
            ProviderKeyService.Instance.GetKey(Name);

        var hasKey =
            !string.IsNullOrWhiteSpace(key);

        Console.WriteLine(
            "EODHD IsAvailableAsync: API Key " +
            (hasKey ? "✅ ENCONTRADA" : "❌ NO ENCONTRADA"));

        return Task.FromResult(hasKey);
    }

    public async Task<MarketQuote?> GetQuoteAsync(string ticker)
    {
        var apiKey =
            ProviderKeyService.Instance.GetKey(Name);

        Console.WriteLine();
        Console.WriteLine("========== EOD HISTORICAL DATA ==========");
        Console.WriteLine("Provider : " + Name);
        Console.WriteLine("Ticker   : " + ticker);
        Console.WriteLine("API KEY  : " +
            (string.IsNullOrWhiteSpace(apiKey)
                ? "VACÍA"
                : "***"));
        Console.WriteLine("==========================================");

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return null;
        }

        try
        {
            var symbol = ToEodHdSymbol(ticker);

            // Both symbol and key are escaped, so characters such as '.' or '&' cannot break the
            // query string.
            var url =
                $"https://eodhd.com/api/real-time/{Uri.EscapeDataString(symbol)}" +
                $"?api_token={Uri.EscapeDataString(apiKey)}&fmt=json";

            // The key is hidden by replacing its escaped form, which is the form that appears in
            // the URL.
            Console.WriteLine("EODHD Quote URL: " + url.Replace(Uri.EscapeDataString(apiKey), "***"));

            var response = await _http.GetStringAsync(url);

            using var doc = JsonDocument.Parse(response);
            var root = doc.RootElement;

            // An error comes back as an object with a "code" string. Only "not found" returns
            // early here, and other codes fall through to the price check below.
            if (root.TryGetProperty("code", out var codeProp) &&
                codeProp.ValueKind == JsonValueKind.String)
            {
                var code = codeProp.GetString() ?? "";

                if (code.Contains("not found", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("EODHD: símbolo no encontrado.");
                    return null;
                }
            }

            var price =
                ReadDecimal(root, "close");

            var prevClose =
                ReadDecimal(root, "previousClose");

            var change =
                ReadDecimal(root, "change");

            var changeP =
                ReadDecimal(root, "change_p");

            // A close that is missing or zero is treated as no quote, since LastPrice would be
            // meaningless.
            if (price == null || price == 0)
            {
                Console.WriteLine("EODHD: sin precio en la respuesta.");
                return null;
            }

            // QuoteTime is the local time the response arrived, not a time read from the response.
            var result = new MarketQuote
            {
                Success = true,
                Provider = Name,
                Ticker = ticker,
                LastPrice = price,
                PreviousClose = prevClose,
                Change = change,
                ChangePercent = changeP,
                QuoteTime = DateTime.Now
            };

            Console.WriteLine($"EODHD OK | {ticker} | {price}");

            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine("EODHD Quote ERROR: " + ex.Message);
            return null;
        }
    }

    public async Task<List<EodHdDividendEntry>> GetDividendHistoryAsync(string ticker)
    {
        var apiKey =
            ProviderKeyService.Instance.GetKey(Name);

        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(ticker))
            return new List<EodHdDividendEntry>();

        try
        {
            var symbol = ToEodHdSymbol(ticker);

            var url =
                $"https://eodhd.com/api/div/{Uri.EscapeDataString(symbol)}" +
                $"?api_token={Uri.EscapeDataString(apiKey)}&fmt=json";

            var response = await _http.GetStringAsync(url);

            using var doc = JsonDocument.Parse(response);

            // Anything that is not an array, such as an error object, yields an empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return new List<EodHdDividendEntry>();

            var list = new List<EodHdDividendEntry>();

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var amount = ReadDecimal(item, "value");
                // Entries whose amount is missing, unparsable or zero are skipped.
                if (amount == null || amount == 0)
                    continue;

                var paymentDate = ReadString(item, "paymentDate");

                // paymentDate is preferred, and an empty paymentDate falls back to the "date"
                // field. Entries with neither are dropped.
                var dateStr = !string.IsNullOrEmpty(paymentDate)
                    ? paymentDate
                    : ReadString(item, "date") ?? "";

                if (string.IsNullOrWhiteSpace(dateStr))
                    continue;

                list.Add(new EodHdDividendEntry
                {
                    Date     = dateStr,
                    Amount   = amount.Value,
                    Currency = ReadString(item, "currency") ?? ""
                });
            }

            // This sorts newest first by ordinal string comparison, which is chronological only
            // for fixed-width year-first dates such as "2024-03-15".
            list.Sort((a, b) =>
                string.CompareOrdinal(b.Date, a.Date));

            Console.WriteLine($"EODHD Dividendos OK | {ticker} | {list.Count} pagos");

            return list;
        }
        catch (Exception ex)
        {
            Console.WriteLine("EODHD Dividendos ERROR [" + ticker + "]: " + ex.Message);
            return new List<EodHdDividendEntry>();
        }
    }

    /// <summary>
    /// A property that holds a number, null or an object returns null instead of its text.
    /// </summary>
    private static string? ReadString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value))
            return null;

        return value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// "AAPL" becomes "AAPL.US", "SAN.MC" stays as it is, and a blank ticker is returned unchanged.
    /// </summary>
    private static string ToEodHdSymbol(string ticker)
    {
        if (string.IsNullOrWhiteSpace(ticker))
            return ticker;

        // Si ya tiene sufijo de mercado, respetarlo (p.ej. BBVA.MC, SAN.MC)
        if (ticker.Contains('.'))
            return ticker;

        // Acciones US sin sufijo
        return ticker + ".US";
    }

    private static decimal? ReadDecimal(
        JsonElement root,
        string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value))
            return null;

        // Strings are parsed with NumberStyles.Any and the invariant culture, so "1,234.50" gives
        // 1234.50. A JSON number outside the decimal range gives null.
        return value.ValueKind switch
        {
            JsonValueKind.String =>
                decimal.TryParse(
                    value.GetString(),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var d)
                    ? d
                    : null,

            JsonValueKind.Number =>
                value.TryGetDecimal(out var dec)
                    ? dec
                    : null,

            _ => null
        };
    }

    /// <summary>
    /// These interface lookups return null, so this provider gives no data for them.
    /// </summary>
    public Task<decimal?> GetLastPriceAsync(
        string ticker) =>
            Task.FromResult<decimal?>(null);

    public Task<string?> GetCurrencyAsync(
        string ticker) =>
            Task.FromResult<string?>(null);

    public Task<string?> GetCompanyNameAsync(
        string ticker) =>
            Task.FromResult<string?>(null);

    public Task<string?> GetMarketAsync(
        string ticker) =>
            Task.FromResult<string?>(null);

    public Task<string?> GetIsinAsync(
        string ticker) =>
            Task.FromResult<string?>(null);
}

/// <summary>
/// One dividend payment, with Date kept as the raw text the API returned.
/// </summary>
public sealed class EodHdDividendEntry
{
    public string Date { get; init; } = "";
    public decimal Amount { get; init; }
    public string Currency { get; init; } = "";
}
