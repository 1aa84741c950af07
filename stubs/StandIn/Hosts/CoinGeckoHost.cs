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

        app.MapGet("/api/v3/coins/markets", (string? vs_currency, int? per_page, int? page) =>
        {
            if (string.IsNullOrWhiteSpace(vs_currency))
                return Results.Json(new { error = "Missing parameter vs_currency" }, statusCode: 400);
            var vs = vs_currency.ToUpperInvariant();
            var fx = 1m;
            if (vs != "USD")
            {
                if (MarketData.Find("USD" + vs + "=X") is not { } pair || MarketData.Quote(pair) is not { } rate)
                    return Results.Json(new { error = "invalid vs_currency" }, statusCode: 400);
                fx = rate.Last.Close;
            }
            var size = Math.Clamp(per_page ?? 100, 1, 250);
            var ranked = Coins()
                .Select(c => (c, price: c.close * fx, cap: c.close * fx * c.supply))
                .OrderByDescending(x => x.cap).ToList();
            return Results.Json(ranked
                .Select((x, i) => new
                {
                    x.c.id, x.c.symbol, x.c.name, current_price = Math.Round(x.price, 2),
                    market_cap = Math.Round(x.cap), market_cap_rank = i + 1
                })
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
