// Stand-in de Finnhub (finnhub.io/api/v1): search, quote y stock/profile2. Cualquier token no vacío vale
// (parámetro token); sin él, 401 como Finnhub.
namespace StandIn.Hosts;

public static class FinnhubHost
{
    public const string Host = "finnhub.io";

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/v1").RequireHost(Host);
        api.AddEndpointFilter(async (ctx, next) =>
            string.IsNullOrWhiteSpace(ctx.HttpContext.Request.Query["token"])
                ? Results.Json(new { error = "Please use an API key." }, statusCode: 401)
                : await next(ctx));

        api.MapGet("/search", (string? q) =>
        {
            var result = MarketData.Search(q).Where(s => s.Type is "EQUITY" or "ETF").Select(s => new
            {
                description = s.Name.ToUpperInvariant(), symbol = s.Symbol, type = s.Type == "ETF" ? "ETP" : "Common Stock"
            });
            return Results.Json(new { result });
        });

        // Símbolo desconocido: todo a cero, como Finnhub.
        api.MapGet("/quote", (string? symbol) => MarketData.Find(symbol) is { } s && MarketData.Quote(s) is { } q
            ? Results.Json(new { c = q.Last.Close, pc = q.Previous.Close, t = MarketData.Unix(q.Last.Date) })
            : Results.Json(new { c = 0, pc = 0, t = 0 }));

        // Perfil de empresa: solo acciones; lo demás recibe {}.
        api.MapGet("/stock/profile2", (string? symbol) =>
        {
            if (MarketData.FindLoose(symbol) is not { Type: "EQUITY" } s || MarketData.Quote(s) is null)
                return Results.Json(new { });
            return Results.Json(new { country = s.Country, currency = s.Currency, exchange = s.Market, isin = s.Isin, name = s.Name });
        });
    }
}
