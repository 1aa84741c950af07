// Stand-in de Twelve Data (api.twelvedata.com): quote y stocks. Los errores van con HTTP 200 y
// status "error", como en Twelve Data. Cualquier apikey no vacía vale.
namespace StandIn.Hosts;

public static class TwelveDataHost
{
    public const string Host = "api.twelvedata.com";

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("").RequireHost(Host);
        api.AddEndpointFilter(async (ctx, next) =>
            string.IsNullOrWhiteSpace(ctx.HttpContext.Request.Query["apikey"])
                ? Results.Json(new
                {
                    code = 401, status = "error",
                    message = "**apikey** parameter is incorrect or not specified. You can get your free API key instantly following this link: https://twelvedata.com/pricing."
                })
                : await next(ctx));

        api.MapGet("/quote", (string? symbol) =>
        {
            if (MarketData.FindLoose(symbol) is not { } s || MarketData.Quote(s) is not { } q)
                return Results.Json(new
                {
                    code = 404, status = "error",
                    message = $"**symbol** not found: {symbol}. Please specify it correctly according to API Documentation."
                });
            var change = q.Last.Close - q.Previous.Close;
            return Results.Json(new
            {
                name = s.Name, exchange = s.Market, currency = s.Currency,
                close = MarketData.Text(q.Last.Close, 5), previous_close = MarketData.Text(q.Previous.Close, 5),
                change = MarketData.Text(change, 5),
                percent_change = MarketData.Text(q.Previous.Close == 0 ? 0 : change / q.Previous.Close * 100, 5)
            });
        });

        // Without a symbol, or for anything but an equity, this gives an empty data list, while
        // Twelve Data lists all its stocks when no symbol is passed.
        api.MapGet("/stocks", (string? symbol) => Results.Json(new
        {
            data = (MarketData.FindLoose(symbol) is { Type: "EQUITY" } s ? new[] { s } : [])
                .Select(x => new { currency = x.Currency, exchange = x.Market, country = MarketData.CountryName(x.Country), isin = x.Isin })
        }));
    }
}
