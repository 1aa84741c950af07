/*
 * Fetches a stock quote from the TwelveData REST API and maps it onto a MarketQuote. GetQuoteAsync
 * reads the API key from ProviderKeyService, calls the /quote endpoint, and turns a body with
 * status "error" into an error quote. It then calls the /stocks endpoint to add country and ISIN
 * and to fill a missing market or currency. Failures in /stocks are logged and ignored, while
 * other exceptions become an "EXCEPTION" error quote. The single-field getters return null without
 * making any request.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.MarketData;

public sealed class TwelveDataProvider : RestMarketProvider
{
    public override string Name => "TwelveData";
    public override int Priority => 110;

    public override bool IsEnabled => true;

    /// <summary>
    /// Decides availability from the stored key alone, without contacting the service. A null,
    /// empty or whitespace key gives false.
    /// </summary>
    public override Task<bool> IsAvailableAsync()
    {
        var key = ProviderKeyService.Instance.GetKey(Name);

        var available = !string.IsNullOrWhiteSpace(key);

        Console.WriteLine(
            $"TwelveData IsAvailableAsync: API Key {(available ? "✅ ENCONTRADA" : "❌ NO ENCONTRADA")}");

        return Task.FromResult(available);
    }

    /// <summary>
    /// Makes one /quote request and, if it succeeds, one /stocks request. A failure in the first
    /// request comes back as an error quote, so no exception reaches the caller.
    /// </summary>
    public override async Task<MarketQuote> GetQuoteAsync(string ticker)
    {
        var apiKey = ProviderKeyService.Instance.GetKey(Name);

        Console.WriteLine();
        Console.WriteLine("========== TWELVE DATA ==========");
        Console.WriteLine($"Provider : {Name}");
        Console.WriteLine($"Ticker Original : {ticker}");
        Console.WriteLine(
            $"API KEY  : {(string.IsNullOrWhiteSpace(apiKey) ? "VACÍA" : "***")}");
        Console.WriteLine("==================================");

        // This check comes before any request, so no call goes out without a key.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return MarketQuote.CreateError(
                providerKey: Name,
                code: "NO_API_KEY",
                message: "Falta la API Key de TwelveData");
        }

        try
        {
            var tickerToUse = ticker;
            
            Console.WriteLine($"TwelveData: Usando ticker original: {tickerToUse}");
            
            var quoteUrl =
                $"https://api.twelvedata.com/quote?symbol={Uri.EscapeDataString(tickerToUse)}&apikey={Uri.EscapeDataString(apiKey)}";

            // The key is replaced in its escaped form, which is the form that appears in the query
            // string, so the logged URL hides it.
            Console.WriteLine($"TwelveData Quote URL: {quoteUrl.Replace(Uri.EscapeDataString(apiKey), "***")}");

            var json = await Http.GetStringAsync(quoteUrl);
            using var quoteDoc = JsonDocument.Parse(json);
            var root = quoteDoc.RootElement;

            // Detectar código de error en respuesta válida (HTTP 200 pero data con status=error)
            if (root.TryGetProperty("status", out var statusElement) && 
                statusElement.GetString() == "error")
            {
                var errorMsg = root.TryGetProperty("message", out var msgElement) 
                    ? msgElement.GetString() ?? "Error desconocido" 
                    : "Error desconocido";
                
                Console.WriteLine($"TwelveData ERROR: {errorMsg}");
                
                // Detectar errores comunes
                if (errorMsg.Contains("404") || errorMsg.Contains("not found") || errorMsg.Contains("Not Found"))
                {
                    // Matching is case-sensitive and only the three listed spellings count. For
                    // example, "symbol not found" yields NOT_FOUND, but "NOT FOUND" falls through
                    // to PROVIDER_ERROR.
                    return MarketQuote.CreateError(
                        providerKey: Name,
                        code: "NOT_FOUND",
                        message: errorMsg);
                }
                
                return MarketQuote.CreateError(
                    providerKey: Name,
                    code: "PROVIDER_ERROR",
                    message: errorMsg);
            }

            // Parsear campos
            var lastPrice = ParseDecimal(root, "close");
            // A missing, blank or unparseable field leaves its property null instead of failing
            // the whole quote.
            var previousClose = ParseDecimal(root, "previous_close");
            var change = ParseDecimal(root, "change");
            var changePercent = ParseDecimal(root, "percent_change");
            var currency = GetString(root, "currency");
            var market = GetString(root, "exchange");
            var name = GetString(root, "name");

            // Ticker keeps the symbol exactly as the caller passed it.
            var quote = new MarketQuote
            {
                Success = true,
                Provider = Name,
                Ticker = ticker,
                CompanyName = name,
                Currency = currency,
                Market = market,
                LastPrice = lastPrice,
                PreviousClose = previousClose,
                Change = change,
                ChangePercent = changePercent
            };

            // Enriquecer con datos de referencia (/stocks)
            await EnrichWithReferenceDataAsync(quote, tickerToUse, apiKey);

            // Limpiar valores incorrectos
            if (quote.Country == "Austria" || string.IsNullOrWhiteSpace(quote.Country))
            {
                // This runs after enrichment, so a blank or "Austria" country ends up null
                // whichever endpoint supplied it. The same applies to the ISIN check below.
                quote.Country = null;
                Console.WriteLine("TwelveData: País limpiado (valor incorrecto)");
            }

            if (quote.Isin == "request_access_via_add_ons" || string.IsNullOrWhiteSpace(quote.Isin))
            {
                quote.Isin = null;
                Console.WriteLine("TwelveData: ISIN limpiado (requiere add-on)");
            }

            Console.WriteLine(
                $"TwelveData OK | {quote.Ticker} | {quote.LastPrice} | {quote.Currency} | {quote.Market}");

            return quote;
        }
        catch (Exception ex)
        {
            // Catches failures from the /quote request, such as a non-success HTTP status thrown
            // by GetStringAsync, invalid JSON, or a non-string field read by ParseDecimal or
            // GetString.
            Console.WriteLine("TwelveData EXCEPTION: " + ex.Message);

            return MarketQuote.CreateError(
                providerKey: Name,
                code: "EXCEPTION",
                message: ex.Message);
        }
    }

    /// <summary>
    /// Enriquece el MarketQuote con datos del endpoint /stocks si están disponibles.
    /// </summary>
    private async Task EnrichWithReferenceDataAsync(MarketQuote quote, string ticker, string apiKey)
    {
        try
        {
            // Queries with the same symbol that /quote used, so both responses describe the same
            // ticker.
            var refUrl = $"https://api.twelvedata.com/stocks?symbol={Uri.EscapeDataString(ticker)}&apikey={Uri.EscapeDataString(apiKey)}";
            
            Console.WriteLine($"TwelveData Reference URL: {refUrl.Replace(Uri.EscapeDataString(apiKey), "***")}");
            
            var json = await Http.GetStringAsync(refUrl);
            using var refDoc = JsonDocument.Parse(json);
            var root = refDoc.RootElement;

            // Leaves the quote unchanged when "data" is absent, is not an array, or is empty.
            if (!root.TryGetProperty("data", out var dataArray) || 
                dataArray.ValueKind != JsonValueKind.Array || 
                dataArray.GetArrayLength() == 0)
            {
                Console.WriteLine("TwelveData Reference: No se encontraron datos");
                return;
            }

            // When several listings match the symbol, only the first one is used.
            var stock = dataArray[0];
            
            // Campos opcionales del endpoint /stocks
            var country = GetString(stock, "country");
            var isin = GetString(stock, "isin");
            
            // Solo asignar si tienen valor válido
            if (!string.IsNullOrWhiteSpace(country) && country != "Austria")
            {
                quote.Country = country;
                Console.WriteLine($"TwelveData Reference Country: {country}");
            }
            
            if (!string.IsNullOrWhiteSpace(isin) && isin != "request_access_via_add_ons")
            {
                quote.Isin = isin;
                Console.WriteLine($"TwelveData Reference ISIN: {isin}");
            }
            
            // exchange y currency si quote no los tiene
            quote.Market ??= GetString(stock, "exchange");
            // Like Market above, Currency is filled only when /quote left it null. An empty string
            // from /quote is kept as it is.
            quote.Currency ??= GetString(stock, "currency");
        }
        catch (Exception ex)
        {
            // The exception is swallowed, so GetQuoteAsync still returns the quote built from
            // /quote data.
            Console.WriteLine($"TwelveData reference lookup ERROR: {ex.Message}");
            // No hacemos throw - si falla el enriquecimiento, seguimos con los datos de quote
        }
    }

    /// <summary>
    /// Expects the value as a JSON string. For example, "189.50" gives 189.50 and "1,234.5" gives
    /// 1234.5, because NumberStyles.Any allows thousands separators under the invariant culture.
    /// JSON null or a blank string gives null.
    /// </summary>
    private static decimal? ParseDecimal(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var el))
            return null;

        var raw = el.GetString();
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            return null;

        return value;
    }

    private static string? GetString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var el))
            return null;

        // GetString returns null for a JSON null and throws for numbers, objects or other
        // non-string kinds.
        return el.GetString();
    }

    /// <summary>
    /// Each of these single-field lookups returns null without any request. In this class, these
    /// fields are filled only by GetQuoteAsync.
    /// </summary>
    public override Task<decimal?> GetLastPriceAsync(string ticker)
    {
        return Task.FromResult<decimal?>(null);
    }

    public override Task<string?> GetCompanyNameAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }

    public override Task<string?> GetCurrencyAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }

    public override Task<string?> GetMarketAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }

    public override Task<string?> GetIsinAsync(string ticker)
    {
        return Task.FromResult<string?>(null);
    }
}
