// Stand-in de Yahoo Finance (query1.finance.yahoo.com): búsqueda, gráfico (cotización en meta; range=1d da la
// última sesión y period1/period2 el histórico diario) y quoteSummary con los módulos assetProfile y, de las
// acciones, financialData, recommendationTrend, summaryDetail y defaultKeyStatistics (ratios de MarketData.FundamentalsOf).
namespace StandIn.Hosts;

public static class YahooHost
{
    public const string Host = "query1.finance.yahoo.com";

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/finance/search", (string? q, int? quotesCount) => Results.Json(new
        {
            quotes = MarketData.Search(q).Take(quotesCount ?? 6).Select(s => new
            {
                symbol = s.Symbol, longname = s.Name, exchange = s.Exchange, quoteType = s.Type
            })
        })).RequireHost(Host);

        app.MapGet("/v8/finance/chart/{symbol}", Chart).RequireHost(Host);
        app.MapGet("/v10/finance/quoteSummary/{symbol}", QuoteSummary).RequireHost(Host);
    }

    private static IResult Chart(string symbol, long? period1, long? period2)
    {
        var s = MarketData.Find(symbol);
        if (s is null || MarketData.Quote(s) is not { } q)
            return Results.Json(new
            {
                chart = new { result = (object?)null, error = new { code = "Not Found", description = "No data found, symbol may be delisted" } }
            }, statusCode: 404);

        // No interval parameter is read, so the bars are always daily, unlike Yahoo, which takes
        // the bar interval from the request.
        var bars = period1 is not null
            ? MarketData.History(s,
                DateTimeOffset.FromUnixTimeSeconds(period1.Value).UtcDateTime,
                period2 is null ? DateTime.Today : DateTimeOffset.FromUnixTimeSeconds(period2.Value).UtcDateTime)
            : [q.Last];

        return Results.Json(new
        {
            chart = new
            {
                result = new[]
                {
                    new
                    {
                        // gmtoffset is fixed at 0 and the times are midnight UTC, whereas Yahoo
                        // reports the exchange's own UTC offset.
                        meta = new
                        {
                            currency = s.Currency, exchangeName = s.Exchange, longName = s.Name,
                            regularMarketTime = MarketData.Unix(q.Last.Date), gmtoffset = 0,
                            regularMarketPrice = q.Last.Close, regularMarketVolume = q.Last.Volume,
                            previousClose = q.Previous.Close
                        },
                        timestamp = bars.Select(b => MarketData.Unix(b.Date)),
                        indicators = new
                        {
                            quote = new[]
                            {
                                new
                                {
                                    // These indicators carry no open series, which Yahoo's chart
                                    // response includes.
                                    high = bars.Select(b => b.High), low = bars.Select(b => b.Low),
                                    close = bars.Select(b => b.Close), volume = bars.Select(b => b.Volume)
                                }
                            }
                        }
                    }
                }
            }
        });
    }

    private static IResult QuoteSummary(string symbol, string? modules)
    {
        var s = MarketData.Find(symbol);
        if (s is null)
            return Results.Json(new
            {
                quoteSummary = new { result = (object?)null, error = new { code = "Not Found", description = "Quote not found for symbol: " + symbol } }
            }, statusCode: 404);

        var result = new Dictionary<string, object>();
        var asked = (modules ?? "").Split(',');
        if (asked.Contains("assetProfile"))
            result["assetProfile"] = new { isin = s.Isin, country = MarketData.CountryName(s.Country) };
        // Only equities with an EPS get the financial modules. Their numbers carry only raw, while
        // Yahoo also sends a formatted fmt text.
        if (MarketData.FundamentalsOf(s) is { } f)
        {
            // Números con la forma de Yahoo: {raw}; sin dato, {}.
            object R(decimal? v) => v is { } x ? new { raw = x } : new { };
            var r = f.Ratings.Length == 5 ? f.Ratings : [0, 0, 0, 0, 0];
            var total = r.Sum();
            decimal? mean = total > 0 ? Math.Round((r[0] + 2m * r[1] + 3m * r[2] + 4m * r[3] + 5m * r[4]) / total, 2) : null;
            if (asked.Contains("financialData"))
                result["financialData"] = new
                {
                    recommendationKey = mean switch { null => "none", <= 1.5m => "strongBuy", <= 2.5m => "buy", <= 3.5m => "hold", <= 4.5m => "sell", _ => "strongSell" },
                    recommendationMean = R(mean), numberOfAnalystOpinions = R(total), targetMeanPrice = R(f.TargetPrice),
                    profitMargins = R(f.ProfitMargin), returnOnEquity = R(f.ReturnOnEquity), revenueGrowth = R(f.RevenueGrowth), ebitda = R(f.Ebitda)
                };
            // Yahoo returns several monthly periods here, each with a period field. This stub
            // sends a single entry without one.
            if (asked.Contains("recommendationTrend"))
                result["recommendationTrend"] = new { trend = new[] { new { strongBuy = r[0], buy = r[1], hold = r[2], sell = r[3], strongSell = r[4] } } };
            if (asked.Contains("summaryDetail"))
                result["summaryDetail"] = new
                {
                    dividendYield = R(f.DividendYield), dividendRate = R(f.DividendPerShare),
                    payoutRatio = R(f.DividendPerShare is { } d && s.Eps is > 0 ? Math.Round(d / s.Eps.Value, 4) : null),
                    exDividendDate = R(f.LastExDate is { } ex ? MarketData.Unix(ex) : null),
                    marketCap = R(f.MarketCap), trailingPE = R(f.PeRatio), forwardPE = R(f.ForwardPe), beta = R(f.Beta),
                    fiftyTwoWeekHigh = R(f.High52), fiftyTwoWeekLow = R(f.Low52)
                };
            if (asked.Contains("defaultKeyStatistics"))
                result["defaultKeyStatistics"] = new { priceToBook = R(f.PriceToBook), forwardPE = R(f.ForwardPe), beta = R(f.Beta) };
        }
        return Results.Json(new { quoteSummary = new { result = new[] { result } } });
    }
}
