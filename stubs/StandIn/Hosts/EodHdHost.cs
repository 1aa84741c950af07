// Stand-in de EOD Historical Data (eodhd.com/api): real-time, div, exchange-symbol-list y exchanges-list.
// Símbolos CÓDIGO.MERCADO (AAPL.US, SAN.MC, BTC-USD.CC, EURUSD.FOREX); cualquier api_token no vacío vale.
namespace StandIn.Hosts;

public static class EodHdHost
{
    public const string Host = "eodhd.com";

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api").RequireHost(Host);
        api.AddEndpointFilter(async (ctx, next) =>
            string.IsNullOrWhiteSpace(ctx.HttpContext.Request.Query["api_token"])
                ? Results.Json(new { message = "Unauthenticated" }, statusCode: 401)
                : await next(ctx));

        api.MapGet("/real-time/{symbol}", (string symbol) =>
        {
            if (Find(symbol) is not { } s || MarketData.Quote(s) is not { } q)
                return Results.Json(new { code = symbol + " not found" });
            var change = q.Last.Close - q.Previous.Close;
            // Only close, previousClose, change and change_p are returned; EODHD's real-time reply
            // also has code, timestamp, gmtoffset, open, high, low and volume.
            return Results.Json(new
            {
                close = q.Last.Close, previousClose = q.Previous.Close, change,
                change_p = q.Previous.Close == 0 ? 0 : Math.Round(change / q.Previous.Close * 100, 4)
            });
        });

        api.MapGet("/div/{symbol}", (string symbol) => Find(symbol) is { } s
            ? Results.Json(MarketData.Dividends(s).Select(d => new
            {
                date = d.ExDate.ToString("yyyy-MM-dd"), paymentDate = d.PaymentDate.ToString("yyyy-MM-dd"),
                value = d.Amount, currency = s.Currency
            }))
            : Results.Json(Array.Empty<object>()));

        api.MapGet("/exchange-symbol-list/{exchange}", (string exchange) => Results.Json(MarketData.Securities
            .Where(s => s.Eod.Equals(exchange, StringComparison.OrdinalIgnoreCase))
            .Select(s => new
            {
                Code = Code(s), Name = s.Name, Country = Country(s.Country), Exchange = s.Market, Currency = s.Currency,
                Type = s.Type switch
                {
                    "EQUITY" => "Common Stock", "ETF" => "ETF", "MUTUALFUND" => "FUND", _ => "Currency"
                },
                Isin = s.Isin
            })));

        // Each exchange gets just Code and CountryISO2; EODHD also gives Name, OperatingMIC,
        // Country, Currency and CountryISO3.
        api.MapGet("/exchanges-list", () => Results.Json(MarketData.Securities.GroupBy(s => s.Eod).Select(g => new
        {
            Code = g.Key, CountryISO2 = g.First().Country
        })));
    }

    /// <summary>Código EODHD sin mercado: el símbolo base de acciones y fondos, el par para cripto y divisas.</summary>
    private static string Code(Security s) => s.Type switch
    {
        "CRYPTOCURRENCY" => s.Symbol,
        "CURRENCY" => s.Symbol.Replace("=X", ""),
        _ => s.BaseSymbol
    };

    private static Security? Find(string symbol)
    {
        var dot = symbol.LastIndexOf('.');
        if (dot <= 0) return null;
        var (code, exchange) = (symbol[..dot], symbol[(dot + 1)..]);
        return MarketData.Securities.FirstOrDefault(s =>
            s.Eod.Equals(exchange, StringComparison.OrdinalIgnoreCase) && Code(s).Equals(code, StringComparison.OrdinalIgnoreCase));
    }

    private static string Country(string iso2) => iso2 == "US" ? "USA" : iso2.Length == 0 ? "Unknown" : MarketData.CountryName(iso2);
}
