using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CYSAREN.Domain.Entities;
using CYSAREN.Services.Accounts.Supabase;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Reads and writes the collective asset_prices table over Supabase REST. Reads use the publishable
/// key, and writes are attempted only when SUPABASE_SERVICE_ROLE_KEY is set.
/// </summary>
public sealed class StoredPriceService
{
    public static StoredPriceService Instance { get; } = new();
    private const string YahooName = "Yahoo Finance";
    /// <summary>
    /// At most one background write per ticker every 30 minutes from this process.
    /// </summary>
    private static readonly TimeSpan RememberThrottle = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A stored price more than 30 days old is not returned.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ConcurrentDictionary<string, DateTime> _lastWrite = new(StringComparer.OrdinalIgnoreCase);

    private StoredPriceService()
    {
        _http.DefaultRequestHeaders.Add("User-Agent", "CYSAREN Investor Suite/1.0");
    }

    /// <summary>
    /// Null when the variable is unset. Every write path checks it first.
    /// </summary>
    private static string ServiceRoleKey => Environment.GetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY");

    public async Task<MarketQuote?> TryGetAsync(string ticker)
    {
        // Upper-cased to match the form ToRow writes.
        ticker = ticker?.Trim().ToUpperInvariant() ?? "";
        if (ticker.Length == 0) return null;
        try
        {
            var query = $"select=ticker,name,currency,price,price_date&limit=1";
            var url = $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_prices?ticker=eq.{Uri.EscapeDataString(ticker)}&{query}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", SupabaseAppConfig.Default.PublishableKey);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync());
            if (document.RootElement.ValueKind != JsonValueKind.Array
                || document.RootElement.GetArrayLength() == 0) return null;
            var row = document.RootElement[0];
            if (!row.TryGetProperty("price", out var priceValue)
                || priceValue.ValueKind != JsonValueKind.Number) return null;
            var price = priceValue.GetDecimal();
            if (price <= 0) return null;
            // A missing or unparseable price_date counts as today, so such a row always passes the
            // age check.
            var date = DateTime.UtcNow.Date;
            if (row.TryGetProperty("price_date", out var dateValue)
                && DateTime.TryParse(dateValue.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsedDate))
                date = parsedDate.Date;
            // The check uses >, so a price dated exactly 30 days ago is still returned and one 31
            // days old is not.
            if (DateTime.UtcNow.Date - date > MaxAge) return null;
            return new MarketQuote
            {
                Success = true,
                Ticker = ticker,
                CompanyName = row.TryGetProperty("name", out var name) ? name.GetString() : null,
                Currency = row.TryGetProperty("currency", out var currency) ? currency.GetString() : null,
                LastPrice = price,
                QuoteTime = date,
                Provider = $"CYSAREN ({date:dd/MM})"
            };
        }
        catch { return null; }
    }

    public void RememberInBackground(MarketQuote quote)
    {
        // Nothing is written without the service key, for an invalid quote, or for a quote that
        // came from this table.
        if (string.IsNullOrWhiteSpace(ServiceRoleKey) || quote is not { Success: true }
            || quote.LastPrice is not > 0 || string.IsNullOrWhiteSpace(quote.Ticker)
            || quote.Provider.StartsWith("CYSAREN", StringComparison.Ordinal)) return;
        var now = DateTime.UtcNow;
        if (_lastWrite.TryGetValue(quote.Ticker, out var last) && now - last < RememberThrottle)
            return;
        // The throttle is stamped before the write runs, so a failed write still blocks retries
        // for 30 minutes.
        _lastWrite[quote.Ticker] = now;
        // Fire-and-forget. The caller never waits for the write or sees its errors.
        _ = Task.Run(async () =>
        {
            try { await UpsertAsync([ToRow(quote)]); }
            catch { /* A failed write leaves the visible pricing intact. */ }
        });
    }

    /// <summary>
    /// Collective harvest. The universe plus every ticker already in
    /// the collective table is consulted live once. Local rate ledgers are
    /// checked before each fetch, so no provider-specific quota is bypassed.
    /// </summary>
    public async Task<int> RefreshAllAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ServiceRoleKey)) return 0;
        // The set removes duplicates, case-insensitively, between the universe and the tickers
        // already stored.
        var tickers = new HashSet<string>(
            MarketUniverse.AllMarkets.Select(c => c.Ticker.ToUpperInvariant()),
            StringComparer.OrdinalIgnoreCase);
        foreach (var ticker in await GetStoredTickersAsync())
            tickers.Add(ticker);
        // Only Yahoo is used for the harvest, with no fallback to other providers.
        var yahoo = new YahooFinanceProvider();
        var limits = ProviderSettings.GetLimits(YahooName);
        var rows = new List<object>();
        var saved = 0;
        foreach (var ticker in tickers)
        {
            if (cancellationToken.IsCancellationRequested) break;
            // The harvest waits a while for the quota instead of
            // silently skipping a ticker.
            var waits = 0;
            // Cancelling ends the harvest, but what was already fetched is still saved.
            while (!RateLimitManager.Instance.CanExecute(YahooName, limits)
                && waits++ < 24)
                try { await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken); }
                catch (OperationCanceledException) { break; }
            // If the quota is still full after up to 24 waits of 5 s (about two minutes), the
            // whole harvest stops. Rows gathered so far are still saved below.
            if (cancellationToken.IsCancellationRequested
                || !RateLimitManager.Instance.CanExecute(YahooName, limits)) break;
            // Counted before the fetch, so a failed fetch uses quota too.
            RateLimitManager.Instance.RegisterRequest(YahooName);
            try
            {
                var quote = await yahoo.GetQuoteWithoutEnrichmentAsync(ticker);
                if (quote is { Success: true, LastPrice: > 0 })
                {
                    // The requested symbol is written back so the row keys match what TryGetAsync
                    // looks up.
                    quote.Ticker = ticker;
                    rows.Add(ToRow(quote));
                }
            }
            catch { /* One invalid symbol does not end the collective refresh. */ }
            // Rows are flushed in batches of 100. A failed batch is dropped and adds 0.
            if (rows.Count >= 100) { saved += await TryUpsertAsync(rows); rows.Clear(); }
            // 700 ms between tickers allows about 85 a minute, so the 60-per-minute quota is still
            // the cap.
            try { await Task.Delay(TimeSpan.FromMilliseconds(700), cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
        if (rows.Count > 0) saved += await TryUpsertAsync(rows);
        // The count is rows written, not tickers tried.
        return saved;
    }

    private async Task<int> TryUpsertAsync(List<object> rows)
    {
        // A batch counts fully or not at all.
        try { await UpsertAsync(rows); return rows.Count; }
        catch { return 0; }
    }

    private async Task<List<string>> GetStoredTickersAsync()
    {
        var result = new List<string>();
        try
        {
            // Discovery reads at most 5000 tickers using the publishable key.
            var url = $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_prices?select=ticker&limit=5000";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", SupabaseAppConfig.Default.PublishableKey);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return result;
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync());
            foreach (var row in document.RootElement.EnumerateArray())
                if (row.TryGetProperty("ticker", out var ticker)
                    && ticker.GetString() is { Length: > 0 } value)
                    result.Add(value);
        }
        catch { /* The universe alone is still useful if discovery is unavailable. */ }
        return result;
    }

    /// <summary>
    /// Ticker is upper-cased as TryGetAsync queries it. A missing QuoteTime is dated today in UTC,
    /// and a missing name or currency becomes an empty string.
    /// </summary>
    private static object ToRow(MarketQuote quote) => new
    {
        ticker = quote.Ticker.Trim().ToUpperInvariant(),
        name = quote.CompanyName ?? "",
        currency = quote.Currency ?? "",
        price = quote.LastPrice.GetValueOrDefault(),
        price_date = (quote.QuoteTime ?? DateTime.UtcNow).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        source = quote.Provider ?? "",
        fetched_at = DateTime.UtcNow
    };

    /// <summary>
    /// on_conflict=ticker with merge-duplicates turns the POST into an upsert that updates an
    /// existing ticker's row. A non-success status throws, so callers count the batch as unsaved.
    /// </summary>
    private async Task UpsertAsync(IEnumerable<object> rows)
    {
        var serviceKey = ServiceRoleKey;
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_prices?on_conflict=ticker")
        { Content = JsonContent.Create(rows) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", serviceKey);
        request.Headers.Add("apikey", serviceKey);
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}");
    }
}
