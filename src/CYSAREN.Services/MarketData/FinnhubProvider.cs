/*
 * Queries the Finnhub REST API for symbol search, quotes and company profile data, using the key
 * that ProviderKeyService stores under this provider's name. GetQuoteAsync reads the quote
 * endpoint, builds a MarketQuote with absolute and percentage change, then passes it to
 * EnrichWithProfileDataAsync, which fills ISIN and any still-blank country, name, currency and
 * market from the profile2 endpoint. Profile and ISIN lookups first strip market suffixes through
 * CleanTicker, while search and quote send the ticker as given. Errors are written to the console
 * and turned into null or the list built so far instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Finnhub: cotizaciones globales e ISIN gratuito.
/// Free tier: 60 req/min. Plan Free cubre principalmente USA.
/// Para Europa puede ser limitado, pero el search e ISIN complementan muy bien.
/// </summary>
public sealed class FinnhubProvider : RestMarketProvider
{
    public override string Name => "Finnhub";

    public override int Priority => 80;

    public override bool IsEnabled => true;

    /// <summary>
    /// Availability means only that a non-blank key is stored; no request is made, so a wrong or
    /// expired key still reports true.
    /// </summary>
    public override Task<bool> IsAvailableAsync()
    {
        var key = ProviderKeyService.Instance.GetKey(Name);
        var available = !string.IsNullOrWhiteSpace(key);
        
        Console.WriteLine($"Finnhub IsAvailableAsync: API Key {(available ? "✅ ENCONTRADA" : "❌ NO ENCONTRADA")}");
        
        return Task.FromResult(available);
    }

    /// <summary>
    /// Returns an empty list without any request when the key or the search text is blank.
    /// </summary>
    public override async Task<List<AssetSearchResult>> SearchAsync(string text)
    {
        var results = new List<AssetSearchResult>();
        var apiKey  = ProviderKeyService.Instance.GetKey(Name);

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Console.WriteLine("Finnhub Search: API KEY VACÍA.");
            return results;
        }

        // A null argument becomes empty and surrounding spaces are removed, so " AAPL " is sent as
        // "AAPL" and "   " stops at the next check.
        text = text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return results;

        try
        {
            // EscapeDataString so tickers with symbols (^, =, etc.) form a valid URL.
            var url = $"https://finnhub.io/api/v1/search?q={Uri.EscapeDataString(text)}&token={Uri.EscapeDataString(apiKey)}";

            Console.WriteLine($"Finnhub Search: {text}");

            var json = await Http.GetStringAsync(url);

            using var doc = JsonDocument.Parse(json);

            // A response without a "result" property yields an empty list; if "result" is not an
            // array, EnumerateArray throws and the catch below returns what was collected.
            if (!doc.RootElement.TryGetProperty("result", out var array))
                return results;

            foreach (var element in array.EnumerateArray())
            {
                string? ticker = null;
                string? name = null;
                string? type = null;

                if (element.TryGetProperty("symbol", out var symbolObj))
                    ticker = symbolObj.GetString();

                if (element.TryGetProperty("description", out var descObj))
                    name = descObj.GetString();

                if (element.TryGetProperty("type", out var typeObj))
                    type = typeObj.GetString();

                // Entries without a symbol are dropped; the description falls back to the ticker,
                // and Market and Country stay empty because the search response is not read for
                // them.
                if (!string.IsNullOrWhiteSpace(ticker))
                {
                    results.Add(new AssetSearchResult
                    {
                        Ticker  = ticker,
                        Name    = name ?? ticker,
                        Market  = string.Empty,
                        Country = string.Empty,
                        Type    = type ?? string.Empty
                    });
                }
            }

            Console.WriteLine($"Finnhub resultados: {results.Count}");

            return results;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Finnhub Search ERROR: {ex.Message}");
            // Any results added before the exception are still returned, so a failure can yield a
            // partial list.
            return results;
        }
    }

    public override async Task<MarketQuote?> GetQuoteAsync(string ticker)
    {
        var apiKey = ProviderKeyService.Instance.GetKey(Name);

        Console.WriteLine();
        Console.WriteLine("========== FINNHUB ==========");
        Console.WriteLine($"Provider : {Name}");
        Console.WriteLine($"Ticker   : {ticker}");
        // Only whether the key is blank is printed; the key itself is never written here.
        Console.WriteLine($"API KEY  : {(string.IsNullOrWhiteSpace(apiKey) ? "VACÍA" : "***")}");
        Console.WriteLine("=============================");

        // Without a key no request is made and the caller gets null, the same as for an
        // unsupported symbol.
        if (string.IsNullOrWhiteSpace(apiKey))
            return null;

        try
        {
            // EscapeDataString so ^-prefixed indices/commodities (e.g. ^GSPC, ^SPX) and other
            // provider symbols form a valid absolute URL.
            var url = $"https://finnhub.io/api/v1/quote?symbol={Uri.EscapeDataString(ticker)}&token={Uri.EscapeDataString(apiKey)}";

            Console.WriteLine($"Finnhub Quote URL: {url.Replace(apiKey!, "***")}");

            var json = await Http.GetStringAsync(url);
            
            using var doc = JsonDocument.Parse(json);

            // Verificar errores en la respuesta
            if (doc.RootElement.TryGetProperty("error", out var error))
            {
                // An "error" property in the body takes precedence over any price fields and ends
                // the lookup with null.
                Console.WriteLine($"Finnhub Quote Error: {error.GetString()}");
                return null;
            }

            // Obtener precios
            if (!doc.RootElement.TryGetProperty("c", out var currentEl))
            {
                Console.WriteLine("Finnhub Quote: No se encontró precio (c)");
                return null;
            }

            // GetDecimal throws if "c" is not a number, and GetProperty on the next line throws if
            // "pc" is missing; both are caught below and give null.
            decimal current = currentEl.GetDecimal();
            decimal prevClose = doc.RootElement.GetProperty("pc").GetDecimal();
            
            // Verificar si el precio es 0 (símbolo no soportado o mercado cerrado)
            if (current == 0m)
            {
                // Intentar con otro campo del mismo endpoint (t = timestamp)
                if (doc.RootElement.TryGetProperty("t", out var timestampEl) &&
                    timestampEl.ValueKind == JsonValueKind.Number)
                {
                    // A zero current price always returns null; the timestamp only chooses which
                    // message is logged, with t = 0 meaning every field came back zero.
                    var timestamp = timestampEl.GetInt64();
                    if (timestamp == 0)
                    {
                        Console.WriteLine("Finnhub Quote: símbolo no soportado por este endpoint (todos los campos a 0).");
                        return null;
                    }
                }

                Console.WriteLine("Finnhub Quote: precio 0, sin cotización.");
                return null;
            }

            // Change and percentage are derived from the two prices: current 110 and previous
            // close 100 give Change 10 and ChangePercent 10; a previous close of 0 gives 0 instead
            // of dividing by zero.
            var quote = new MarketQuote
            {
                Success = true,
                Provider = Name,
                Ticker = ticker,
                LastPrice = current,
                PreviousClose = prevClose,
                Change = current - prevClose,
                ChangePercent = prevClose == 0
                    ? 0m
                    : ((current - prevClose) / prevClose) * 100m
            };

            Console.WriteLine($"Finnhub: Obteniendo perfil para {ticker}...");
            // Enrichment catches its own errors, so a failed profile request still returns the
            // quote with only the price fields set.
            await EnrichWithProfileDataAsync(quote, apiKey);
            
            return quote;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Finnhub Quote ERROR: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Obtiene datos adicionales de profile2: ISIN, país, nombre, moneda, mercado.
    /// </summary>
    private async Task EnrichWithProfileDataAsync(MarketQuote quote, string apiKey)
    {
        try
        {
            // The profile is looked up by the cleaned ticker while the quote keeps the original,
            // so "BRK.B" is priced as "BRK.B" but profiled as "BRK".
            var cleanTicker = CleanTicker(quote.Ticker);
            Console.WriteLine($"Finnhub Profile: Buscando datos para {cleanTicker}");
            
            var url = $"https://finnhub.io/api/v1/stock/profile2?symbol={Uri.EscapeDataString(cleanTicker)}&token={Uri.EscapeDataString(apiKey)}";
            
            Console.WriteLine($"Finnhub Profile URL: {url.Replace(apiKey!, "***")}");
            
            var json = await Http.GetStringAsync(url);
            
            // Bodies that are blank, exactly "{}" or shorter than five characters are treated as
            // no profile and leave the quote unchanged.
            if (string.IsNullOrWhiteSpace(json) || json == "{}" || json.Length < 5)
            {
                Console.WriteLine($"Finnhub Profile: Sin datos para {cleanTicker}");
                return;
            }

            Console.WriteLine($"Finnhub Profile Response: {json}");

            using var doc = JsonDocument.Parse(json);
            
            // ISIN
            if (doc.RootElement.TryGetProperty("isin", out var isinEl))
            {
                var isin = isinEl.GetString();
                if (!string.IsNullOrWhiteSpace(isin))
                {
                    // The ISIN is overwritten whenever the profile has a non-blank one, unlike the
                    // fields below.
                    quote.Isin = isin;
                    Console.WriteLine($"✅ Finnhub ISIN: {isin}");
                }
            }
            
            // Country
            if (string.IsNullOrWhiteSpace(quote.Country))
            {
                // Country, company name, currency and market are filled only while the quote's
                // value is blank, so values already on the quote are kept.
                if (doc.RootElement.TryGetProperty("country", out var countryEl))
                {
                    var country = countryEl.GetString();
                    if (!string.IsNullOrWhiteSpace(country))
                    {
                        quote.Country = country;
                        Console.WriteLine($"✅ Finnhub País: {country}");
                    }
                }
            }
            
            // Company name
            if (string.IsNullOrWhiteSpace(quote.CompanyName))
            {
                if (doc.RootElement.TryGetProperty("name", out var nameEl))
                {
                    var name = nameEl.GetString();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        quote.CompanyName = name;
                        Console.WriteLine($"✅ Finnhub CompanyName: {name}");
                    }
                }
            }
            
            // Currency
            if (string.IsNullOrWhiteSpace(quote.Currency))
            {
                if (doc.RootElement.TryGetProperty("currency", out var currencyEl))
                {
                    var currency = currencyEl.GetString();
                    if (!string.IsNullOrWhiteSpace(currency))
                    {
                        quote.Currency = currency;
                        Console.WriteLine($"✅ Finnhub Currency: {currency}");
                    }
                }
            }
            
            // Market/Exchange
            if (string.IsNullOrWhiteSpace(quote.Market))
            {
                if (doc.RootElement.TryGetProperty("exchange", out var exchangeEl))
                {
                    var exchange = exchangeEl.GetString();
                    if (!string.IsNullOrWhiteSpace(exchange))
                    {
                        quote.Market = exchange;
                        Console.WriteLine($"✅ Finnhub Market: {exchange}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Fields set before the failure remain on the quote; nothing is rolled back.
            Console.WriteLine($"Finnhub Profile ERROR: {ex.Message}");
        }
    }

    /// <summary>
    /// Limpia el ticker para Finnhub (quita sufijos de mercado como .NS, .BO, .L, .PA, .DE, etc.)
    /// Finnhub no reconoce los sufijos de mercado en los tickers.
    /// </summary>
    private static string CleanTicker(string ticker)
    {
        // A blank ticker, including null, is returned unchanged.
        if (string.IsNullOrWhiteSpace(ticker))
            return ticker;

        var clean = ticker;
        
        // Eliminar sufijo de mercado (todo lo que está después del primer punto)
        if (clean.Contains('.'))
        {
            // Everything from the first dot on is dropped: "7203.T" becomes "7203" and "BRK.B"
            // becomes "BRK".
            clean = clean.Split('.')[0];
        }
        
        // También eliminar dígitos finales (no en los tickers solo numéricos, como 7203.T o 0700.HK)
        while (clean.Length > 1 && char.IsDigit(clean[^1]) && !clean.All(char.IsDigit))
        {
            // Trailing digits are trimmed one at a time while the rest is not all digits and more
            // than one character remains: "ABC12" becomes "ABC", "A1" becomes "A", and "7203" is
            // kept whole.
            clean = clean[..^1];
        }
        
        return clean;
    }

    public override Task<decimal?> GetLastPriceAsync(string ticker)
    {
        // No request is made; the price is only available through GetQuoteAsync.
        return Task.FromResult<decimal?>(null);
    }

    public override Task<string?> GetCurrencyAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }

    public override Task<string?> GetCompanyNameAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }

    public override Task<string?> GetMarketAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }

    public override async Task<string?> GetIsinAsync(string ticker)
    {
        try
        {
            var apiKey = ProviderKeyService.Instance.GetKey(Name);
            if (string.IsNullOrWhiteSpace(apiKey))
                return null;

            // Uses the same cleaning as the profile enrichment so both ask profile2 for the same
            // symbol.
            var cleanTicker = CleanTicker(ticker);
            var url = $"https://finnhub.io/api/v1/stock/profile2?symbol={Uri.EscapeDataString(cleanTicker)}&token={apiKey}";
            var json = await Http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json);
            
            // A present "isin" is returned as given, so an empty string can come back; a missing
            // property falls through to null, and a non-string value throws and is caught.
            if (doc.RootElement.TryGetProperty("isin", out var isinEl))
                return isinEl.GetString();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Finnhub GetIsinAsync ERROR: {ex.Message}");
        }

        return null;
    }
}
