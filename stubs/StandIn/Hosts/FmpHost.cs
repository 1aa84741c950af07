// Stand-in de Financial Modeling Prep (https://financialmodelingprep.com), para FinancialModelingPrepProvider
// .GetFundamentalSnapshotAsync. Todo se calcula con MarketData (data/tickers.csv + precios diarios); clave en
// ?apikey= (sin clave → 401 {"Error Message"}).
// Símbolo desconocido (o sin ese dato, p. ej. ratios de un fondo) → [] como FMP. Endpoints (todos GET, arrays):
//   /api/v3/profile/{T}            → [{mktCap, beta, lastDiv (dividendo anual), range "mín52-máx52"}]
//   /api/v3/ratios-ttm/{T}         → [{peRatioTTM, priceToBookRatioTTM, netProfitMarginTTM, returnOnEquityTTM,
//                                      dividendYielTTM (sic, fracción), payoutRatioTTM}]
//   /api/v3/income-statement/{T}?limit=N → [{revenue, ebitda}] anual, más reciente primero
//                                      (crecimiento de ingresos = revenue[0] / revenue[1] - 1)
//   /api/v4/upgrades-downgrades-consensus?symbol={T} → [{strongBuy, buy, hold, sell, strongSell, consensus}]
//   /api/v4/price-target-consensus?symbol={T}        → [{targetConsensus, targetHigh, targetLow}]
// Los valores que el stand-in no tiene van como null.
using System.Text.Json.Nodes;

namespace StandIn.Hosts;

public static class FmpHost
{
    public static void Map(WebApplication app)
    {
        var g = app.MapGroup("").RequireHost("financialmodelingprep.com");
        g.MapGet("/api/v3/profile/{symbol}", (HttpRequest r, string symbol) => Answer(r, symbol, (s, f) =>
        {
            var price = MarketData.Quote(s)?.Last.Close;
            var year = s.Bars.TakeLast(252).ToList();
            return new JsonObject
            {
                ["mktCap"] = f?.MarketCap ?? (price * s.Shares), ["beta"] = f?.Beta, ["lastDiv"] = s.AnnualDividend,
                ["range"] = year.Count == 0 ? null : $"{MarketData.Text(year.Min(b => b.Low), 2)}-{MarketData.Text(year.Max(b => b.High), 2)}",
            };
        }));
        g.MapGet("/api/v3/ratios-ttm/{symbol}", (HttpRequest r, string symbol) => Answer(r, symbol, (s, f) => f is null ? null : new JsonObject
        {
            ["peRatioTTM"] = f.PeRatio, ["priceToBookRatioTTM"] = f.PriceToBook, ["netProfitMarginTTM"] = f.ProfitMargin,
            ["returnOnEquityTTM"] = f.ReturnOnEquity, ["dividendYielTTM"] = f.DividendYield,
            ["payoutRatioTTM"] = s.AnnualDividend is { } d && s.Eps is > 0 ? Math.Round(d / s.Eps.Value, 4) : null,
        }));
        g.MapGet("/api/v3/income-statement/{symbol}", (HttpRequest r, string symbol) =>
        {
            // Último ejercicio con los datos de la ficha; los anteriores, descontando el crecimiento de ingresos.
            var limit = int.TryParse(r.Query["limit"], out var l) ? Math.Clamp(l, 1, 5) : 5;
            return Answer(r, symbol, (s, f) => f is null || s.Revenue is null ? null : new JsonArray(Enumerable.Range(0, limit).Select(i =>
            {
                var scale = (decimal)Math.Pow(1 + (double)(s.RevenueGrowth ?? 0), -i);
                return (JsonNode)new JsonObject
                {
                    ["revenue"] = Math.Round(s.Revenue.Value * scale), ["ebitda"] = s.Ebitda is { } e ? Math.Round(e * scale) : null,
                };
            }).ToArray()));
        });
        g.MapGet("/api/v4/upgrades-downgrades-consensus", (HttpRequest r) => Answer(r, r.Query["symbol"], (s, f) =>
        {
            if (s.Ratings.Length != 5) return null;
            int[] n = s.Ratings;
            var mean = (n[0] + 2.0 * n[1] + 3 * n[2] + 4 * n[3] + 5 * n[4]) / Math.Max(1, n.Sum());
            return new JsonObject
            {
                ["strongBuy"] = n[0], ["buy"] = n[1], ["hold"] = n[2], ["sell"] = n[3], ["strongSell"] = n[4],
                ["consensus"] = mean <= 1.5 ? "Strong Buy" : mean <= 2.5 ? "Buy" : mean <= 3.5 ? "Hold" : mean <= 4.5 ? "Sell" : "Strong Sell",
            };
        }));
        g.MapGet("/api/v4/price-target-consensus", (HttpRequest r) => Answer(r, r.Query["symbol"], (s, f) => s.TargetPrice is not { } t ? null : new JsonObject
        {
            ["targetConsensus"] = t, ["targetHigh"] = null, ["targetLow"] = null,
        }));
    }

    private static IResult Answer(HttpRequest r, string? symbol, Func<Security, Fundamentals?, JsonNode?> build)
    {
        var key = r.Query["apikey"].ToString();
        // Any non-empty apikey is accepted here, whereas Financial Modeling Prep also rejects keys
        // it does not recognise.
        if (key.Length == 0)
            return SupabaseHost.Json(new JsonObject { ["Error Message"] = "Invalid API KEY. Feel free to create a Free API Key or visit https://site.financialmodelingprep.com/faqs?search=why-is-my-api-key-invalid for more information." }, 401);
        var s = MarketData.Find(symbol);
        var node = s is null ? null : build(s, MarketData.FundamentalsOf(s));
        return SupabaseHost.Json(node as JsonArray ?? (node is null ? new JsonArray() : new JsonArray(node)));
    }
}
