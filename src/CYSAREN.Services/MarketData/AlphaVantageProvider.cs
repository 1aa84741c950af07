/*
 * Wraps the Alpha Vantage query service to provide symbol search, live quotes and fundamental
 * snapshots, reading the API key from ProviderKeyService under this provider's Name on every call.
 * Each public fetch builds a query URL, downloads it through the shared MarketHttpClient, parses
 * it with JsonDocument and maps the string-valued fields into domain objects. When the key is
 * blank, a response lacks the expected section, or any exception occurs, the method logs to the
 * console and returns an empty list or null rather than throwing. GetQuoteAsync adds name, market,
 * currency, country and ISIN from GetProfileDataAsync, which checks the asset catalog before
 * spending an OVERVIEW request.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Services.AssetServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;

namespace CYSAREN.Services.MarketData;

public sealed class AlphaVantageProvider : IMarketDataProvider
{
    /// <summary>
    /// Single client instance reused by every search, quote, profile and fundamentals request this
    /// provider makes.
    /// </summary>
    private readonly MarketHttpClient _http = new();

    /// <summary>
    /// Also used as the lookup key in ProviderKeyService and stamped into each MarketQuote's
    /// Provider field, so changing it changes which stored key is read.
    /// </summary>
    public string Name => "Alpha Vantage";

    public int Priority => 60;

    public bool IsEnabled => true;

    /// <summary>
    /// Availability depends only on whether a non-blank key is stored; no network request is made,
    /// and the task is already complete when returned.
    /// </summary>
    public async Task<bool> IsAvailableAsync()
    {
        var apiKey = ProviderKeyService.Instance.GetKey(Name);
        var available = !string.IsNullOrWhiteSpace(apiKey);

        Console.WriteLine(
            "Alpha Vantage IsAvailableAsync: API Key " +
            (available ? "✅ ENCONTRADA" : "❌ NO ENCONTRADA"));

        return await Task.FromResult(available);
    }

    public async Task<List<AssetSearchResult>> SearchAsync(string text)
    {
        var results = new List<AssetSearchResult>();
        var apiKey = ProviderKeyService.Instance.GetKey(Name);

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Console.WriteLine("Alpha Vantage Search: API KEY VACÍA.");
            return results;
        }

        // A null search text becomes empty, so the whitespace check below returns an empty list
        // without sending a request.
        text = text?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(text))
            return results;

        try
        {
            // The keywords are URL-escaped so spaces or characters such as & in the search text
            // cannot break the query string.
            var url =
             "https://www.alphavantage.co/query" +
             "?function=SYMBOL_SEARCH" +
             $"&keywords={Uri.EscapeDataString(text)}" +
             $"&apikey={apiKey}";

            Console.WriteLine($"Alpha Vantage Search: {text}");

            var json =
                await _http.GetStringAsync(url);

            using var doc =
                JsonDocument.Parse(json);

            // Any response without bestMatches yields an empty list; a bestMatches value that is
            // not an array makes EnumerateArray throw, which the catch below also turns into an
            // empty list.
            if (!doc.RootElement.TryGetProperty(
                "bestMatches",
                out var matches))
            {
                Console.WriteLine(
                    "Alpha Vantage Search: No se encontraron resultados");
                return results;
            }

            // Each match is read by its numbered field names; any field that is absent stays null
            // and gets a default when the result is built.
            foreach (var item in matches.EnumerateArray())
            {
                string symbol = null;
                string name = null;
                string type = null;
                string market = null;
                string currency = null;

                if (item.TryGetProperty(
                    "1. symbol",
                    out var symbolProp))
                {
                    symbol =
                        symbolProp.GetString();
                }

                if (item.TryGetProperty(
                    "2. name",
                    out var nameProp))
                {
                    name =
                        nameProp.GetString();
                }

                if (item.TryGetProperty(
                    "3. type",
                    out var typeProp))
                {
                    type =
                        typeProp.GetString();
                }

                if (item.TryGetProperty(
                    "4. region",
                    out var marketProp))
                {
                    market =
                        marketProp.GetString();
                }

                if (item.TryGetProperty(
                    "8. currency",
                    out var currencyProp))
                {
                    currency =
                        currencyProp.GetString();
                }

                // Matches without a symbol are dropped. Name falls back to the symbol, the region
                // fills both Market and Country, and currency defaults to USD, so a match with
                // only "1. symbol" = "IBM" becomes Ticker IBM, Name IBM, Currency USD.
                if (!string.IsNullOrWhiteSpace(symbol))
                {
                    results.Add(
                    new AssetSearchResult
                    {
                     Ticker = symbol,
                     Name = name ?? symbol,
                     Market = market ?? string.Empty,
                     Country = market ?? string.Empty,
                     Type = type ?? string.Empty,
                     Currency = currency ?? "USD"
                    });
                }
            }

            Console.WriteLine(
                $"Alpha Vantage resultados: {results.Count}");

            return results;
        }
        catch (Exception ex)
        {
            // Returns whatever matches were added before the failure, which may be none if parsing
            // failed before the loop.
            Console.WriteLine(
                "Alpha Vantage Search ERROR: " +
                ex.Message);

            return results;
        }
    }

    /// <summary>
    /// Fetches GLOBAL_QUOTE, parses price, previous close, change and change percent independently,
    /// then merges profile data; a failed parse leaves only that field null.
    /// </summary>
    public async Task<MarketQuote?> GetQuoteAsync(string ticker)
    {
        var apiKey = ProviderKeyService.Instance.GetKey(Name);
        Console.WriteLine();
        Console.WriteLine("========== ALPHA VANTAGE ==========");
        Console.WriteLine($"Provider : {Name}");
        Console.WriteLine($"Ticker   : {ticker}");
        Console.WriteLine(
            $"API KEY  : {(string.IsNullOrWhiteSpace(apiKey)
            ? "VACÍA"
            : "CONFIGURADA")}");
        Console.WriteLine("===================================");

        // Without a key no request is sent and the caller receives null, the same result as a
        // network or parse failure.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return null;
        }

        try
        {
            var url =
                "https://www.alphavantage.co/query" +
                $"?function=GLOBAL_QUOTE" +
                $"&symbol={Uri.EscapeDataString(ticker)}" +
                $"&apikey={apiKey}";

            // The key is masked in the logged URL by replacing its text with asterisks.
            Console.WriteLine($"Alpha Vantage Quote URL: {url.Replace(apiKey, "***")}");

            var json =
                await _http.GetStringAsync(url);

            using var doc =
                JsonDocument.Parse(json);

            // An "Error Message" property signals a rejected request, such as an unknown symbol,
            // and ends the lookup with null.
            if (doc.RootElement.TryGetProperty(
                "Error Message",
                out var error))
            {
                Console.WriteLine(
                    "Alpha Vantage Error: " +
                    error.GetString());

                return null;
            }

            if (!doc.RootElement.TryGetProperty(
                "Global Quote",
                out var quoteRoot))
            {
                Console.WriteLine(
                    "Alpha Vantage: No se encontró 'Global Quote'");

                return null;
            }

            decimal? lastPrice = null;
            decimal? previousClose = null;
            decimal? change = null;
            decimal? changePercent = null;

            // Invariant culture makes the dot the decimal separator regardless of the machine's
            // locale, so "123.45" parses as 123.45.
            if (quoteRoot.TryGetProperty(
                "05. price",
                out var priceProp) &&
                decimal.TryParse(
                    priceProp.GetString(),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var price))
            {
                lastPrice = price;
            }

            if (quoteRoot.TryGetProperty(
                "08. previous close",
                out var previousProp) &&
                decimal.TryParse(
                    previousProp.GetString(),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var previous))
            {
                previousClose = previous;
            }

            if (quoteRoot.TryGetProperty(
                "09. change",
                out var changeProp) &&
                decimal.TryParse(
                    changeProp.GetString(),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var changeValue))
            {
                change = changeValue;
            }

            // The percent text arrives with a trailing sign, e.g. "1.2345%", which is stripped and
            // parsed to 1.2345; the value stays in percentage points, not a fraction.
            if (quoteRoot.TryGetProperty(
                "10. change percent",
                out var percentProp))
            {
                var percentString =
                    percentProp.GetString()?.Replace("%", "");

                if (!string.IsNullOrWhiteSpace(percentString) &&
                    decimal.TryParse(
                        percentString,
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var percentValue))
                {
                    changePercent = percentValue;
                }
            }

            // Intentar obtener información del perfil de forma complementaria
            var profileData = await GetProfileDataAsync(ticker, apiKey);

            // A quote is returned even when the price could not be read, with Success false;
            // company name falls back to the ticker, currency to USD, and QuoteTime uses local
            // rather than UTC time.
            var quote = new MarketQuote
            {
                Success = lastPrice.HasValue,
                Provider = Name,
                Ticker = ticker,
                CompanyName = profileData.companyName ?? ticker,
                LastPrice = lastPrice,
                PreviousClose = previousClose,
                Change = change,
                ChangePercent = changePercent,
                Currency = profileData.currency ?? "USD",
                Market = profileData.market ?? string.Empty,
                Country = profileData.country,
                Isin = profileData.isin,
                QuoteTime = DateTime.Now
            };

            Console.WriteLine(
                $"Alpha Vantage OK | {ticker} | {lastPrice} | {profileData.currency}");

            return quote;
        }
        catch (Exception ex)
        {
            // This also catches exceptions from the catalog lookup inside GetProfileDataAsync,
            // since that call is outside its own try block.
            Console.WriteLine(
                "Alpha Vantage Quote ERROR: " +
                ex.Message);

            return null;
        }
    }

    /// <summary>
    /// Returns profile fields as a tuple, taking them from the asset catalog when it holds a
    /// non-blank name and otherwise from an OVERVIEW request.
    /// </summary>
    private async Task<(string? companyName, string? market, string? currency, string? country, string? isin)> GetProfileDataAsync(
        string ticker,
        string apiKey)
    {
        // 1) Datos ya presentes en el catálogo: no se gasta cuota gratuita.
        AssetSearchResult? catalogData = await AssetCatalogService.Instance.TryGetCachedProfileAsync(ticker);

        // Catalog data counts only when the name is non-blank; blank market, country and ISIN
        // become null and a blank currency becomes USD.
        if (catalogData is not null && !string.IsNullOrWhiteSpace(catalogData.Name))
        {
            Console.WriteLine($"✅ Alpha Vantage Profile (desde catálogo, sin gastar cuota): {catalogData.Name}");

            return (
            catalogData.Name,
            string.IsNullOrWhiteSpace(catalogData.Market) ? null : catalogData.Market,
            string.IsNullOrWhiteSpace(catalogData.Currency) ? "USD" : catalogData.Currency,
            string.IsNullOrWhiteSpace(catalogData.Country) ? null : catalogData.Country,
            string.IsNullOrWhiteSpace(catalogData.Isin) ? null : catalogData.Isin);
        }

        // 2) Respaldo: Alpha Vantage OVERVIEW
        string? companyName = null;
        string? market = null;
        // Currency starts as USD so a rate-limited or failed OVERVIEW call still yields a currency
        // while the other fields stay null.
        string? currency = "USD";
        string? country = null;
        string? isin = null;

        try
        {
            var url = "https://www.alphavantage.co/query" +
                      $"?function=OVERVIEW" +
                      $"&symbol={Uri.EscapeDataString(ticker)}" +
                      $"&apikey={apiKey}";

            Console.WriteLine($"Alpha Vantage Profile URL: {url.Replace(apiKey, "***")}");

            var json = await _http.GetStringAsync(url);

            using var doc = JsonDocument.Parse(json);

            // A "Note" response carries no profile fields, so the defaults are returned
            // immediately.
            if (doc.RootElement.TryGetProperty("Note", out var note))
            {
                Console.WriteLine($"Alpha Vantage Rate Limit: {note.GetString()}");
                return (companyName, market, currency, country, isin);
            }

            // Each property present in the response overwrites its default independently; absent
            // ones keep the value set above.
            if (doc.RootElement.TryGetProperty("Name", out var nameProp))
            {
                companyName = nameProp.GetString();
                Console.WriteLine($"✅ Alpha Vantage CompanyName: {companyName}");
            }

            if (doc.RootElement.TryGetProperty("Exchange", out var exchangeProp))
            {
                market = exchangeProp.GetString();
                Console.WriteLine($"✅ Alpha Vantage Market: {market}");
            }

            if (doc.RootElement.TryGetProperty("Currency", out var currencyProp))
            {
                currency = currencyProp.GetString();
                Console.WriteLine($"✅ Alpha Vantage Currency: {currency}");
            }

            if (doc.RootElement.TryGetProperty("Country", out var countryProp))
            {
                country = countryProp.GetString();
                Console.WriteLine($"✅ Alpha Vantage Country: {country}");
            }

            if (doc.RootElement.TryGetProperty("ISIN", out var isinProp))
            {
                isin = isinProp.GetString();
                if (!string.IsNullOrWhiteSpace(isin))
                {
                    Console.WriteLine($"✅ Alpha Vantage ISIN: {isin}");
                }
            }
        }
        catch (Exception ex)
        {
            // Fields read before the failure are kept and returned below together with the
            // remaining defaults.
            Console.WriteLine($"Alpha Vantage Profile ERROR: {ex.Message}");
        }

        return (companyName, market, currency, country, isin);
    }

    /// <summary>
    /// Respaldo de datos fundamentales usando Alpha Vantage OVERVIEW.
    /// </summary>
    public async Task<AssetMarketSnapshot?> GetFundamentalSnapshotAsync(string ticker)
    {
        // Unlike the quote path, a missing key is logged here as a skipped backup source before
        // returning null.
        var apiKey = ProviderKeyService.Instance.GetKey(Name);

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Console.WriteLine("Alpha Vantage Fundamentals: sin clave configurada en Configuración, omitido.");
            return null;
        }

        // A blank ticker returns null before any request is built.
        if (string.IsNullOrWhiteSpace(ticker))
            return null;

        try
        {
            var url = "https://www.alphavantage.co/query" +
                      $"?function=OVERVIEW" +
                      $"&symbol={Uri.EscapeDataString(ticker)}" +
                      $"&apikey={apiKey}";

            Console.WriteLine($"Alpha Vantage Fundamentals URL: {url.Replace(apiKey, "***")}");

            var json = await _http.GetStringAsync(url);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // "Note" = cuota agotada, "Information" = clave inválida/demo.
            if (root.TryGetProperty("Note", out _) || root.TryGetProperty("Information", out _))
            {
                Console.WriteLine("Alpha Vantage Fundamentals: cuota agotada o clave inválida.");
                return null;
            }

            // Sin "Symbol" en la respuesta el símbolo no se reconoce.
            if (!root.TryGetProperty("Symbol", out _))
            {
                Console.WriteLine($"Alpha Vantage Fundamentals: '{ticker}' no reconocido (símbolo vacío en la respuesta).");
                return null;
            }

            // HasData looks only at yield and per-share amount, so an ex-dividend date alone does
            // not keep this section in the snapshot.
            var dividends = new AssetDividendData
            {
                DividendYield = GetAvDecimal(root, "DividendYield"),
                DividendRate = GetAvDecimal(root, "DividendPerShare"),
                ExDividendDate = GetAvDate(root, "ExDividendDate")
            };

            var financials = new AssetFinancialHighlights
            {
                MarketCap = GetAvDecimal(root, "MarketCapitalization"),
                TrailingPE = GetAvDecimal(root, "PERatio"),
                ForwardPE = GetAvDecimal(root, "ForwardPE"),
                PriceToBook = GetAvDecimal(root, "PriceToBookRatio"),
                Beta = GetAvDecimal(root, "Beta"),
                ProfitMargin = GetAvDecimal(root, "ProfitMargin"),
                ReturnOnEquity = GetAvDecimal(root, "ReturnOnEquityTTM"),
                RevenueGrowth = GetAvDecimal(root, "QuarterlyRevenueGrowthYOY"),
                // Deuda/equity y flujo de caja libre no se leen aquí y quedan null.
                Ebitda = GetAvDecimal(root, "EBITDA"),
                FiftyTwoWeekHigh = GetAvDecimal(root, "52WeekHigh"),
                FiftyTwoWeekLow = GetAvDecimal(root, "52WeekLow")
            };

            // Missing or unparseable rating counts read as 0, so absent ratings simply drop out of
            // the total.
            int strongBuy = GetAvInt(root, "AnalystRatingStrongBuy");
            int buy = GetAvInt(root, "AnalystRatingBuy");
            int hold = GetAvInt(root, "AnalystRatingHold");
            int sell = GetAvInt(root, "AnalystRatingSell");
            int strongSell = GetAvInt(root, "AnalystRatingStrongSell");
            int total = strongBuy + buy + hold + sell + strongSell;

            AssetAnalystConsensus? consensus = null;

            // With no ratings at all the consensus stays null rather than producing a key from an
            // undefined mean.
            if (total > 0)
            {
                // Ratings are weighted 1 for strong buy through 5 for strong sell. Example: 2
                // strong buy, 3 buy, 1 hold gives (2 + 6 + 3) / 6 ≈ 1.83.
                double weightedMean = (double)(strongBuy * 1 + buy * 2 + hold * 3 + sell * 4 + strongSell * 5) / total;

                // The mean is bucketed at 1.5, 2.5, 3.5 and 4.5, so 1.83 maps to "buy" and exactly
                // 2.5 still maps to "buy".
                string recommendationKey = weightedMean <= 1.5 ? "strongBuy"
                                         : weightedMean <= 2.5 ? "buy"
                                         : weightedMean <= 3.5 ? "hold"
                                         : weightedMean <= 4.5 ? "sell"
                                         : "strongSell";

                consensus = new AssetAnalystConsensus
                {
                    RecommendationKey = recommendationKey,
                    NumberOfAnalystOpinions = total,
                    TargetMeanPrice = GetAvDecimal(root, "AnalystTargetPrice"),
                    StrongBuy = strongBuy,
                    Buy = buy,
                    Hold = hold,
                    Sell = sell,
                    StrongSell = strongSell
                };
            }

            Console.WriteLine($"✅ Alpha Vantage Fundamentals (respaldo) | {ticker}");

            // Sections without data become null; the snapshot itself is returned even if all three
            // sections end up null.
            return new AssetMarketSnapshot
            {
                Consensus = consensus,
                Dividends = dividends.HasData ? dividends : null,
                Financials = financials.HasData ? financials : null
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Alpha Vantage Fundamentals ERROR: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only string-valued properties are read. NumberStyles.Any also accepts exponents and
    /// thousands separators, so "1.5E+12" parses, while "None", "-" or blank give null.
    /// </summary>
    private static decimal? GetAvDecimal(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;

        var text = el.GetString() ?? "";

        // "None" o "-" indican que no hay dato disponible.
        if (string.IsNullOrWhiteSpace(text) || text == "None" || text == "-")
            return null;

        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Returns 0 instead of null so the rating counts can be summed directly by the caller.
    /// </summary>
    private static int GetAvInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return 0;

        return int.TryParse(el.GetString(), out var v) ? v : 0;
    }

    /// <summary>
    /// Parsed with invariant culture; placeholder text such as "None" fails TryParse and yields
    /// null.
    /// </summary>
    private static DateTime? GetAvDate(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;

        return DateTime.TryParse(el.GetString() ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// Returns a completed task with null and sends no request; prices from this provider come
    /// through GetQuoteAsync.
    /// </summary>
    public Task<decimal?> GetLastPriceAsync(string ticker)
    {
        return Task.FromResult<decimal?>(null);
    }

    /// <summary>
    /// Like the other single-field getters below, this returns null without contacting the service.
    /// </summary>
    public Task<string?> GetCurrencyAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }

    public Task<string?> GetCompanyNameAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }

    public Task<string?> GetMarketAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }

    public Task<string?> GetIsinAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }
}
