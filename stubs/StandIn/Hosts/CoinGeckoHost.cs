// Stand-in de CoinGecko (api.coingecko.com/api/v3): coins/list y coins/markets (paginado, por capitalización)
// con las criptomonedas de data/tickers.csv; capitalización = último cierre × unidades en circulación.
namespace StandIn.Hosts;

public static class CoinGeckoHost
{
    public const string Host = "api.coingecko.com";

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v3/coins/list", () => Results.Json(Coins().Select(c => new { c.id, c.symbol, c.name })))
            .RequireHost(Host);

        // Solo en dólares (vs_currency=usd), que es lo que se pide.
        app.MapGet("/api/v3/coins/markets", (string? vs_currency, int? per_page, int? page) =>
        {
            if (!"usd".Equals(vs_currency, StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { error = "invalid vs_currency" }, statusCode: 400);
            var size = Math.Clamp(per_page ?? 100, 1, 250);
            return Results.Json(Coins().OrderByDescending(c => c.close * c.supply)
                .Select((c, i) => new { c.id, market_cap_rank = i + 1 })
                .Skip((Math.Max(page ?? 1, 1) - 1) * size).Take(size));
        }).RequireHost(Host);
    }

    /// <summary>Criptomonedas con cotización: id de CoinGecko a partir del nombre ("Bitcoin USD" → bitcoin).</summary>
    private static IEnumerable<(string id, string symbol, string name, decimal close, decimal supply)> Coins()
        => MarketData.Securities.Where(s => s.Type == "CRYPTOCURRENCY" && MarketData.Quote(s) is not null).Select(s =>
        {
            var name = s.Name.Replace(" USD", "");
            return (name.ToLowerInvariant().Replace(' ', '-'), s.BaseSymbol.ToLowerInvariant(), name,
                MarketData.Quote(s)!.Value.Last.Close, s.Shares ?? 0);
        });
}
