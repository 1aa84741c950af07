/*
 * Gets search results and quotes from Yahoo Finance's public HTTP endpoints and adds ISIN and
 * country data to quotes. SearchAsync sends one search request and turns each returned entry that
 * has a symbol into an AssetSearchResult. GetQuoteAsync builds a quote from the chart endpoint's
 * meta block through LoadQuoteAsync, then fills ISIN and country through a static,
 * case-insensitive per-ticker cache of lazily started lookups that expire after 24 hours. Each
 * lookup tries Finnhub's profile endpoint when a key is stored, then Yahoo's assetProfile module.
 * Failures are written to the console and turned into empty lists or error quotes instead of being
 * thrown to the caller.
 */
using System.Text.Json;

using CYSAREN.Core;
using CYSAREN.Domain.Entities;
using CYSAREN.Services.AssetServices;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Provider that serves both quotes and asset search; every GET in this class goes through the Http
/// member, which is not declared in this class.
/// </summary>
public sealed class YahooFinanceProvider
    : RestMarketProvider,
      IAssetSearchProvider
{
    public override string Name => "Yahoo Finance";

    public override int Priority => 150;

    /// <summary>
    /// Enabled and available are constants, so this provider takes part without configuration and
    /// without a connectivity probe.
    /// </summary>
    public override bool IsEnabled => true;

    /// <summary>
    /// No request is made here; network or parsing failures only show up later, as exceptions that
    /// SearchAsync and GetQuoteAsync catch.
    /// </summary>
    public override Task<bool> IsAvailableAsync() => Task.FromResult(true);

    public override async Task<List<AssetSearchResult>> SearchAsync(string text)
    {
        var results = new List<AssetSearchResult>();

        // Null becomes empty, so one whitespace check covers null, empty and blank input; for
        // example "  san  " is searched as "san".
        text = text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return results;

        try
        {
            Console.WriteLine();
            Console.WriteLine("========== YAHOO SEARCH ==========");
            Console.WriteLine("Texto : " + text);

            // The text is percent-escaped so spaces or '&' cannot break the query string;
            // quotesCount=10 asks for up to ten matches and newsCount=0 asks for no news.
            string url =
                "https://query1.finance.yahoo.com/v1/finance/search" +
                "?q=" + Uri.EscapeDataString(text) +
                "&quotesCount=10" +
                "&newsCount=0";

            Console.WriteLine("URL   : " + url);

            // GetStringAsync throws on a non-success status; that and any parse error reach the
            // catch below, which returns the list as built so far, so the caller gets an empty or
            // partly filled list rather than an exception.
            string json = await Http.GetStringAsync(url);

            using var document =
                JsonDocument.Parse(json);

            // A body without "quotes" gives an empty list; if "quotes" is present but not an
            // array, EnumerateArray throws and the catch returns the empty list.
            if (!document.RootElement.TryGetProperty(
                    "quotes",
                    out JsonElement quotes))
            {
                Console.WriteLine("Yahoo: no existe propiedad quotes.");
                return results;
            }

            foreach (JsonElement quote in quotes.EnumerateArray())
            {
                string? ticker = null;
                string? name = null;
                string? market = null;
                string? type = null;

                if (quote.TryGetProperty("symbol", out JsonElement symbol))
                    ticker = symbol.GetString();

                // longname wins; shortname is read only when longname is absent, so a longname
                // that is present but null leaves name null and it later falls back to the ticker.
                if (quote.TryGetProperty("longname", out JsonElement longName))
                    name = longName.GetString();
                else if (quote.TryGetProperty("shortname", out JsonElement shortName))
                    name = shortName.GetString();

                if (quote.TryGetProperty("exchange", out JsonElement exchange))
                    market = exchange.GetString();

                if (quote.TryGetProperty("quoteType", out JsonElement quoteType))
                    type = quoteType.GetString();

                // Entries without a symbol are dropped; Name falls back to the ticker, Market and
                // Type to empty, and Country is left empty because the search response is not read
                // for it.
                if (!string.IsNullOrWhiteSpace(ticker))
                {
                    results.Add(new AssetSearchResult
                    {
                        Ticker = ticker,
                        Name = name ?? ticker,
                        Market = market ?? string.Empty,
                        Type = type ?? string.Empty,
                        Country = string.Empty
                    });
                }
            }

            Console.WriteLine($"Yahoo resultados: {results.Count}");
            Console.WriteLine("================================");

            return results;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("========================================");
            Console.WriteLine("YAHOO SEARCH ERROR");
            Console.WriteLine("Texto buscado: [" + text + "]");
            Console.WriteLine("Tipo: " + ex.GetType().FullName);
            Console.WriteLine("Mensaje: " + ex.Message);
            Console.WriteLine("StackTrace: " + ex.StackTrace);
            Console.WriteLine("========================================");

            return results;
        }
    }

    /// <summary>
    /// Returns the chart quote without ISIN or country lookups; with no catch here, HTTP and
    /// parsing exceptions reach the caller, while a blank ticker or missing result gives null.
    /// </summary>
    public Task<MarketQuote?> GetQuoteWithoutEnrichmentAsync(string ticker)
        => LoadQuoteAsync(ticker);

    /// <summary>
    /// Turns a null load into an error quote with code NOT_FOUND and any exception, from loading or
    /// from enrichment, into an error quote with code ERROR and the exception message; enrichment
    /// runs only on a loaded quote.
    /// </summary>
    public override async Task<MarketQuote?> GetQuoteAsync(string ticker)
    {
        try
        {
            var quote = await LoadQuoteAsync(ticker);

            if (quote is null)
                return MarketQuote.CreateError(
                    Name,
                    "NOT_FOUND",
                    "Activo no encontrado.");

            await EnrichWithIsinAndCountryAsync(quote);

            return quote;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("YAHOO QUOTE ERROR");
            Console.WriteLine("Ticker : " + ticker);
            Console.WriteLine("Tipo   : " + ex.GetType().Name);
            Console.WriteLine("Error  : " + ex.Message);

            return MarketQuote.CreateError(
                Name,
                "ERROR",
                ex.Message);
        }
    }

    private async Task<MarketQuote?> LoadQuoteAsync(string ticker)
    {
        // Trimmed and upper-cased, so " stla.mi " becomes "STLA.MI"; this form is also stored as
        // quote.Ticker and becomes the enrichment cache key.
        ticker = ticker?.Trim().ToUpperInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(ticker))
            return null;

        // One day of one-minute bars is requested, but only the meta block of the first result is
        // read below; the bars themselves are ignored.
        string url =
            $"https://query1.finance.yahoo.com/v8/finance/chart/{Uri.EscapeDataString(ticker)}" +
            "?range=1d&interval=1m&includePrePost=false";

        Console.WriteLine();
        Console.WriteLine("YAHOO CHART");
        Console.WriteLine("Ticker : " + ticker);
        Console.WriteLine("URL    : " + url);

        string json = await Http.GetStringAsync(url);

        using var document = JsonDocument.Parse(json);

        JsonElement root = document.RootElement;

        if (!root.TryGetProperty("chart", out JsonElement chart))
        {
            Console.WriteLine("Yahoo Chart: no existe 'chart'.");
            return null;
        }

        if (!chart.TryGetProperty("result", out JsonElement result))
        {
            Console.WriteLine("Yahoo Chart: no existe 'result'.");
            return null;
        }

        // GetArrayLength throws if "result" is null or not an array; LoadQuoteAsync has no catch,
        // so that exception goes to its caller.
        if (result.GetArrayLength() == 0)
        {
            Console.WriteLine("Yahoo Chart: result vacío.");
            return null;
        }

        var data = result[0];
        // Unlike the checks above, GetProperty throws KeyNotFoundException when "meta" is missing
        // instead of returning null.
        JsonElement meta = data.GetProperty("meta");

        var quote = new MarketQuote
        {
            Success = true,
            Provider = Name,
            Ticker = ticker
        };

        if (meta.TryGetProperty("longName", out JsonElement longName))
            quote.CompanyName = longName.GetString();

        // shortName is used when longName is missing, null or blank.
        if (string.IsNullOrWhiteSpace(quote.CompanyName) &&
            meta.TryGetProperty("shortName", out JsonElement shortName))
            quote.CompanyName = shortName.GetString();

        if (meta.TryGetProperty("exchangeName", out JsonElement exchange))
            quote.Market = exchange.GetString();

        if (meta.TryGetProperty("currency", out JsonElement currency))
            quote.Currency = currency.GetString();

        // Prices are taken only when the JSON value is a number; a null or string value leaves the
        // field unset.
        if (meta.TryGetProperty("regularMarketPrice", out JsonElement price) &&
            price.ValueKind == JsonValueKind.Number)
            quote.LastPrice = price.GetDecimal();

        if (meta.TryGetProperty("previousClose", out JsonElement previousClose) &&
            previousClose.ValueKind == JsonValueKind.Number)
            quote.PreviousClose = previousClose.GetDecimal();

        // Change needs both prices: last 105 and previous close 100 give Change 5 and
        // ChangePercent 5 / 100 * 100 = 5; a previous close of 0 skips the percentage because
        // decimal division by zero throws.
        if (quote.LastPrice is not null &&
            quote.PreviousClose is not null)
        {
            quote.Change =
                quote.LastPrice.Value -
                quote.PreviousClose.Value;

            if (quote.PreviousClose.Value != 0)
            {
                quote.ChangePercent =
                    quote.Change.Value /
                    quote.PreviousClose.Value *
                    100m;
            }
        }

        // TryGetInt64 rejects fractional or out-of-range numbers, leaving Volume unset instead of
        // throwing.
        if (meta.TryGetProperty("regularMarketVolume", out JsonElement volume) &&
            volume.ValueKind == JsonValueKind.Number &&
            volume.TryGetInt64(out long volumeValue))
            quote.Volume = volumeValue;

        // regularMarketTime is read as Unix seconds and converted to the local time of the machine
        // running the code.
        if (meta.TryGetProperty("regularMarketTime", out JsonElement marketTime) &&
            marketTime.ValueKind == JsonValueKind.Number &&
            marketTime.TryGetInt64(out long unixTime))
        {
            quote.QuoteTime =
                DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime;
        }

        Console.WriteLine(
            $"Yahoo Chart OK | {quote.Ticker} | {quote.LastPrice} | {quote.Currency} | {quote.Market}");

        return quote;
    }

    /// <summary>
    /// Shared by all instances and keyed case-insensitively, so "stla" and "STLA" share one entry.
    /// Each value pairs its creation time with a Lazy task: AddOrUpdate may run its factories more
    /// than once under contention, but only the stored tuple's Lazy is ever evaluated, so discarded
    /// tuples start no requests.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<
        string,
        (DateTime TimestampUtc, Lazy<Task<(string? Isin, string? Country)>> Task)>
        _isinLookups = new(StringComparer.OrdinalIgnoreCase);

    private async Task EnrichWithIsinAndCountryAsync(MarketQuote quote)
    {
        // A quote without a ticker gets no lookup and no cache entry.
        var key = quote.Ticker ?? "";
        if (key.Length == 0)
            return;

        // An existing entry is kept while it is under 24 hours old and replaced by a fresh Lazy
        // after that. Age is measured from creation, not from completion. Results of (null, null)
        // are cached for the same period, because the lookup swallows its errors.
        var entry = _isinLookups.AddOrUpdate(
            key,
            _ => (DateTime.UtcNow, new Lazy<Task<(string? Isin, string? Country)>>(() => LookupIsinAndCountryAsync(key))),
            (_, old) =>
            {
                if (DateTime.UtcNow - old.TimestampUtc > TimeSpan.FromHours(24))
                    return (DateTime.UtcNow, new Lazy<Task<(string? Isin, string? Country)>>(() => LookupIsinAndCountryAsync(key)));
                return old;
            });

        // The first access to Value starts the lookup; concurrent and later callers for the same
        // key await the same task.
        var (isin, country) = await entry.Task.Value;

        // An ISIN already on the quote is kept; LoadQuoteAsync sets no ISIN, so on the
        // GetQuoteAsync path any non-blank lookup result is used.
        if (string.IsNullOrWhiteSpace(quote.Isin) && !string.IsNullOrWhiteSpace(isin))
            quote.Isin = isin;

        // Country: prefer Finnhub-sourced country, fall back to Yahoo profile,
        // then to exchange mapping.
        if (string.IsNullOrWhiteSpace(quote.Country))
            quote.Country = !string.IsNullOrWhiteSpace(country) ? country : CountryFromExchange(quote.Market);
    }

    /// <summary>
    /// Helper to map exchange codes to ISO country codes.
    /// Useful for fallback when Yahoo Profile doesn't provide country.
    /// </summary>
    private static string? CountryFromExchange(string? exchange)
        => exchange?.ToUpperInvariant() switch
        {
            "NMS" or "NGM" or "NCM" or "PCX" or "NYQ" or "NYS" or "ASE" or "BTS" or "NAS" => "US",
            "MCE" => "ES",
            _ => null
        };

    /// <summary>
    /// Busca ISIN y País en múltiples fuentes:
    /// 1. Finnhub (prioritario) - devuelve país completo
    /// 2. Yahoo Profile (fallback)
    /// </summary>
    private async Task<(string? Isin, string? Country)> LookupIsinAndCountryAsync(string ticker)
    {
        // Results go into a scratch quote that carries only the ticker, so the caller's quote is
        // not touched. The catch-all means the cached task completes with whatever was found and
        // does not fault.
        var quote = new MarketQuote { Ticker = ticker };
        try
        {
            await LookupIsinAndCountryCoreAsync(quote);
        }
        catch
        {
            // ignore
        }

        return (quote.Isin, quote.Country);
    }

    private async Task LookupIsinAndCountryCoreAsync(MarketQuote quote)
    {
        // Finnhub is tried first and Yahoo only when Finnhub gives no ISIN. A country set by
        // Finnhub stays unless Yahoo returns a non-blank country, which replaces it.
        Console.WriteLine($"🔍 Buscando ISIN/País para {quote.Ticker}...");

        // PROBAR FINNHUB PRIMERO (tiene prioridad en países)
        if (await TryGetFromFinnhubAsync(quote))
        {
            if (!string.IsNullOrWhiteSpace(quote.Isin))
            {
                Console.WriteLine($"✅ ISIN/País obtenido desde Finnhub: {quote.Isin} / {quote.Country}");
                return;
            }
        }

        // FALLBACK: YAHOO PROFILE
        if (await TryGetFromYahooAsync(quote))
        {
            if (!string.IsNullOrWhiteSpace(quote.Isin))
            {
                Console.WriteLine($"✅ ISIN/País obtenido desde Yahoo: {quote.Isin} / {quote.Country}");
                return;
            }
        }

        // ÚLTIMO RECURSO
        Console.WriteLine($"⚠️ No se pudo obtener ISIN/País para {quote.Ticker}");
    }

    /// <summary>
    /// ESTRATEGIA 1: Finnhub - Profile 2 (MEJOR PARA PAÍSES)
    /// Requiere API Key. Si no hay, simplemente retorna false.
    /// </summary>
    private async Task<bool> TryGetFromFinnhubAsync(MarketQuote quote)
    {
        try
        {
            // The key is read by the name "Finnhub" on each call; when none is stored, no request
            // is sent and Yahoo is tried next.
            string? apiKey = ProviderKeyService.Instance.GetKey("Finnhub");
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                Console.WriteLine($"⚠️ Finnhub: No hay API Key");
                return false;
            }

            // Intentar con el ticker original
            string url = $"https://finnhub.io/api/v1/stock/profile2?symbol={Uri.EscapeDataString(quote.Ticker)}&token={apiKey}";

            // The key travels in the query string, so it is masked before the URL is logged.
            Console.WriteLine($"📡 Finnhub: {url.Replace(apiKey, "***")}");

            string json = await Http.GetStringAsync(url);

            // Si no funciona con el ticker completo, intentar sin sufijo
            if (string.IsNullOrWhiteSpace(json) || json == "{}" || json.Length < 5)
            {
                // A body that is blank, "{}" or shorter than five characters gets one retry with
                // the suffix-free ticker, and only if cleaning changes it; "STLA.MI" is retried as
                // "STLA".
                string tickerClean = CleanTicker(quote.Ticker);
                if (tickerClean != quote.Ticker)
                {
                    Console.WriteLine($"🔄 Finnhub: Probando con ticker limpio: {tickerClean}");
                    url = $"https://finnhub.io/api/v1/stock/profile2?symbol={Uri.EscapeDataString(tickerClean)}&token={apiKey}";
                    json = await Http.GetStringAsync(url);
                }
            }

            // Still empty after the retry, or with no retry possible, so the lookup moves on to
            // Yahoo.
            if (string.IsNullOrWhiteSpace(json) || json == "{}" || json.Length < 5)
            {
                Console.WriteLine($"⚠️ Finnhub: Sin datos para {quote.Ticker}");
                return false;
            }

            using var doc = JsonDocument.Parse(json);

            // isin and country are copied only when present and non-blank; a non-string value
            // makes GetString throw, and the catch turns that into false.
            if (doc.RootElement.TryGetProperty("isin", out JsonElement isinElement))
            {
                string? isin = isinElement.GetString();
                if (!string.IsNullOrWhiteSpace(isin))
                {
                    quote.Isin = isin;
                    Console.WriteLine($"✅ Finnhub ISIN: {isin}");
                }
            }

            if (doc.RootElement.TryGetProperty("country", out JsonElement countryElement))
            {
                string? country = countryElement.GetString();
                if (!string.IsNullOrWhiteSpace(country))
                {
                    quote.Country = country;
                    Console.WriteLine($"✅ Finnhub País: {country}");
                }
            }

            // Success means an ISIN was found; a country alone returns false, so Yahoo is still
            // tried.
            return !string.IsNullOrWhiteSpace(quote.Isin);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Finnhub Exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// ESTRATEGIA 2: Yahoo Finance - assetProfile (FALLBACK)
    /// </summary>
    private async Task<bool> TryGetFromYahooAsync(MarketQuote quote)
    {
        try
        {
            // Uses Yahoo's quoteSummary endpoint with only the assetProfile module; the ticker is
            // escaped as it stands, without cleaning.
            string url =
                $"https://query1.finance.yahoo.com/v10/finance/quoteSummary/{Uri.EscapeDataString(quote.Ticker)}" +
                "?modules=assetProfile";

            Console.WriteLine($"📡 Yahoo Profile: {url}");

            string json = await Http.GetStringAsync(url);

            using var doc = JsonDocument.Parse(json);

            // Each missing level (quoteSummary, a non-empty result array, assetProfile) ends the
            // attempt with false and leaves the quote unchanged.
            if (!doc.RootElement.TryGetProperty("quoteSummary", out JsonElement quoteSummary))
                return false;

            if (!quoteSummary.TryGetProperty("result", out JsonElement result) || result.GetArrayLength() == 0)
                return false;

            var firstResult = result[0];
            if (!firstResult.TryGetProperty("assetProfile", out JsonElement assetProfile))
                return false;

            if (assetProfile.TryGetProperty("isin", out JsonElement isinElement))
            {
                string? isin = isinElement.GetString();
                if (!string.IsNullOrWhiteSpace(isin))
                {
                    quote.Isin = isin;
                    Console.WriteLine($"✅ Yahoo ISIN: {isin}");
                }
            }

            if (assetProfile.TryGetProperty("country", out JsonElement countryElement))
            {
                string? country = countryElement.GetString();
                if (!string.IsNullOrWhiteSpace(country))
                {
                    quote.Country = country;
                    Console.WriteLine($"✅ Yahoo País: {country}");
                }
            }

            // As with Finnhub, a country without an ISIN still counts as failure, but the country
            // stays on the scratch quote and is returned.
            return !string.IsNullOrWhiteSpace(quote.Isin);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Yahoo Exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// ESTRATEGIA 3: OpenFIGI
    /// </summary>
    private async Task<bool> TryGetFromOpenFIGIAsync(MarketQuote quote)
    {
        try
        {
            string tickerClean = CleanTicker(quote.Ticker);

            Console.WriteLine($"📡 OpenFIGI: {tickerClean}");

            var request = new { idType = "TICKER", idValue = tickerClean, exchCode = "" };

            var content = new StringContent(
                JsonSerializer.Serialize(request),
                System.Text.Encoding.UTF8,
                "application/json");

            string url = "https://api.openfigi.com/v3/mapping";
            var response = await new System.Net.Http.HttpClient().PostAsync(url, content);
            string json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"⚠️ OpenFIGI Error: {response.StatusCode}");
                return false;
            }

            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return false;

            if (doc.RootElement.GetArrayLength() > 0)
            {
                var firstItem = doc.RootElement[0];

                if (firstItem.TryGetProperty("data", out JsonElement data) && data.GetArrayLength() > 0)
                {
                    var firstData = data[0];

                    if (firstData.TryGetProperty("isin", out JsonElement isinElement))
                    {
                        string? isin = isinElement.GetString();
                        if (!string.IsNullOrWhiteSpace(isin))
                        {
                            quote.Isin = isin;
                            Console.WriteLine($"✅ OpenFIGI ISIN: {isin}");
                        }
                    }

                    if (firstData.TryGetProperty("countryCode", out JsonElement countryElement))
                    {
                        string? country = countryElement.GetString();
                        if (!string.IsNullOrWhiteSpace(country))
                        {
                            quote.Country = country;
                            Console.WriteLine($"✅ OpenFIGI País: {country}");
                        }
                    }

                    return !string.IsNullOrWhiteSpace(quote.Isin);
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ OpenFIGI Exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Limpia el ticker para obtener el símbolo básico
    /// Ej: STLA.MI -> STLA
    /// Ej: STLY.DE -> STLY
    /// </summary>
    private string CleanTicker(string ticker)
    {
        // Cuts at the first dot, then drops trailing digits while more than one character is left:
        // "STLA1.MI" becomes "STLA1" and then "STLA", while an all-digit symbol such as "1234"
        // becomes "1". Blank input is returned unchanged.
        if (string.IsNullOrWhiteSpace(ticker))
            return ticker;

        string clean = ticker;

        if (clean.Contains('.'))
            clean = clean.Split('.')[0];

        // Quitar sufijos numéricos al final del ticker (como STLA1, TSLA2)
        while (clean.Length > 1 && char.IsDigit(clean[^1]))
        {
            clean = clean.Substring(0, clean.Length - 1);
        }

        return clean;
    }

    private async Task LoadProfileDataAsync(MarketQuote quote)
    {
        try
        {
            string url =
                $"https://query1.finance.yahoo.com/v10/finance/quoteSummary/{Uri.EscapeDataString(quote.Ticker)}" +
                "?modules=assetProfile";

            Console.WriteLine($"📡 Yahoo Profile URL: {url}");

            string json = await Http.GetStringAsync(url);

            Console.WriteLine($"📄 Yahoo Profile Response (primeros 300 chars): {json.Substring(0, Math.Min(300, json.Length))}...");

            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("quoteSummary", out JsonElement quoteSummary))
                return;

            if (!quoteSummary.TryGetProperty("result", out JsonElement result) || result.GetArrayLength() == 0)
                return;

            var firstResult = result[0];
            if (!firstResult.TryGetProperty("assetProfile", out JsonElement assetProfile))
                return;

            if (assetProfile.TryGetProperty("isin", out JsonElement isinElement))
            {
                string? isin = isinElement.GetString();
                if (!string.IsNullOrWhiteSpace(isin))
                {
                    quote.Isin = isin;
                    Console.WriteLine($"✅ Yahoo ISIN: {isin}");
                }
            }

            if (assetProfile.TryGetProperty("country", out JsonElement countryElement))
            {
                string? country = countryElement.GetString();
                if (!string.IsNullOrWhiteSpace(country))
                {
                    quote.Country = country;
                    Console.WriteLine($"✅ Yahoo País: {country}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Yahoo LoadProfileDataAsync ERROR: {ex.Message}");
        }
    }

    /// <summary>
    /// The single-field getters return null without sending a request; price, name, currency,
    /// market and ISIN are available here only through GetQuoteAsync.
    /// </summary>
    public override Task<decimal?> GetLastPriceAsync(string ticker)
        => Task.FromResult<decimal?>(null);

    public override Task<string?> GetCompanyNameAsync(string ticker)
        => Task.FromResult<string?>(null);

    public override Task<string?> GetCurrencyAsync(string ticker)
        => Task.FromResult<string?>(null);

    public override Task<string?> GetMarketAsync(string ticker)
        => Task.FromResult<string?>(null);

    public override Task<string?> GetIsinAsync(string ticker)
        => Task.FromResult<string?>(null);
}
