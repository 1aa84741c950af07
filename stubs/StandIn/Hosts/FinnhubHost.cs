// Stand-in de Finnhub (finnhub.io/api/v1): search, quote y stock/profile2. Cualquier token no vacío vale
// (parámetro token o cabecera X-Finnhub-Token); sin él, 401 como Finnhub.
namespace StandIn.Hosts;

public static class FinnhubHost
{
    public const string Host = "finnhub.io";

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/v1").RequireHost(Host);
        api.AddEndpointFilter(async (ctx, next) =>
        {
            var request = ctx.HttpContext.Request;
            return string.IsNullOrWhiteSpace(request.Query["token"]) && string.IsNullOrWhiteSpace(request.Headers["X-Finnhub-Token"])
                ? Results.Json(new { error = "Please use an API key." }, statusCode: 401)
                : await next(ctx);
        });

        api.MapGet("/search", (string? q) =>
        {
            var result = MarketData.Search(q).Where(s => s.Type is "EQUITY" or "ETF").Select(s => new
            {
                description = s.Name.ToUpperInvariant(), displaySymbol = s.Symbol, symbol = s.Symbol,
                type = s.Type == "ETF" ? "ETP" : "Common Stock"
            }).ToList();
            return Results.Json(new { count = result.Count, result });
        });

        // Símbolo desconocido: todo a cero, como Finnhub.
        api.MapGet("/quote", (string? symbol) => MarketData.Find(symbol) is { } s && MarketData.Quote(s) is { } q
            ? Results.Json(new
            {
                c = q.Last.Close, d = q.Last.Close - q.Previous.Close,
                dp = q.Previous.Close == 0 ? 0 : Math.Round((q.Last.Close - q.Previous.Close) / q.Previous.Close * 100, 4),
                h = q.Last.High, l = q.Last.Low, o = q.Last.Open, pc = q.Previous.Close, t = MarketData.Unix(q.Last.Date)
            })
            : Results.Json(new { c = 0, d = (decimal?)null, dp = (decimal?)null, h = 0, l = 0, o = 0, pc = 0, t = 0 }));

        // Perfil de empresa: solo acciones; lo demás recibe {}.
        api.MapGet("/stock/profile2", (string? symbol) =>
        {
            if (MarketData.FindLoose(symbol) is not { Type: "EQUITY" } s || MarketData.Quote(s) is not { } q)
                return Results.Json(new { });
            return Results.Json(new
            {
                country = s.Country, currency = s.Currency, exchange = s.Market, finnhubIndustry = s.Sector, isin = s.Isin,
                marketCapitalization = Math.Round(q.Last.Close * (s.Shares ?? 0) / 1_000_000m, 2),
                name = s.Name, shareOutstanding = Math.Round((s.Shares ?? 0) / 1_000_000m, 2), ticker = s.Symbol
            });
        });
    }
}
