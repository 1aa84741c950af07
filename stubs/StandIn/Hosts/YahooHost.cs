// Stand-in de Yahoo Finance (query1.finance.yahoo.com): búsqueda, gráfico (cotización en meta e histórico
// diario por range o period1/period2) y quoteSummary con los módulos assetProfile y, de las acciones, financialData,
// recommendationTrend, summaryDetail y defaultKeyStatistics (ratios de MarketData.FundamentalsOf).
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
                symbol = s.Symbol, shortname = s.Name, longname = s.Name, exchange = s.Exchange, quoteType = s.Type
            }),
            news = Array.Empty<object>()
        })).RequireHost(Host);

        app.MapGet("/v8/finance/chart/{symbol}", Chart).RequireHost(Host);
        app.MapGet("/v10/finance/quoteSummary/{symbol}", QuoteSummary).RequireHost(Host);
    }

    private static IResult Chart(string symbol, string? range, long? period1, long? period2)
    {
        var s = MarketData.Find(symbol);
        if (s is null || MarketData.Quote(s) is not { } q)
            return Results.Json(new
            {
                chart = new { result = (object?)null, error = new { code = "Not Found", description = "No data found, symbol may be delisted" } }
            }, statusCode: 404);

        var all = s.Bars;
        var bars = period1 is not null
            ? MarketData.History(s,
                DateTimeOffset.FromUnixTimeSeconds(period1.Value).UtcDateTime,
                period2 is null ? DateTime.Today : DateTimeOffset.FromUnixTimeSeconds(period2.Value).UtcDateTime)
            : ByRange(all, range ?? "1mo");
        var before = bars.Count > 0 ? all.LastOrDefault(b => b.Date < bars[0].Date) : null;

        return Results.Json(new
        {
            chart = new
            {
                result = new[]
                {
                    new
                    {
                        meta = new
                        {
                            currency = s.Currency, symbol = s.Symbol, exchangeName = s.Exchange, fullExchangeName = s.Market,
                            instrumentType = s.Type, longName = s.Name, shortName = s.Name,
                            regularMarketTime = MarketData.Unix(q.Last.Date), gmtoffset = 0, timezone = "UTC",
                            regularMarketPrice = q.Last.Close, regularMarketVolume = q.Last.Volume,
                            previousClose = q.Previous.Close, chartPreviousClose = (before ?? bars.FirstOrDefault())?.Close,
                            dataGranularity = "1d", range = period1 is null ? range ?? "1mo" : ""
                        },
                        timestamp = bars.Select(b => MarketData.Unix(b.Date)),
                        indicators = new
                        {
                            quote = new[]
                            {
                                new
                                {
                                    open = bars.Select(b => b.Open), high = bars.Select(b => b.High),
                                    low = bars.Select(b => b.Low), close = bars.Select(b => b.Close),
                                    volume = bars.Select(b => b.Volume)
                                }
                            },
                            adjclose = new[] { new { adjclose = bars.Select(b => b.Close) } }
                        }
                    }
                },
                error = (object?)null
            }
        });
    }

    /// <summary>Sesiones de un periodo de Yahoo (1d, 5d, 1mo, 3mo, 6mo, ytd, 1y, 2y, 5y, 10y, max) contado desde la última.</summary>
    private static List<Bar> ByRange(List<Bar> all, string range)
    {
        if (all.Count == 0) return all;
        var last = all[^1].Date;
        var from = range switch
        {
            "1d" => last,
            "5d" => all[Math.Max(0, all.Count - 5)].Date,
            "1mo" => last.AddMonths(-1),
            "3mo" => last.AddMonths(-3),
            "6mo" => last.AddMonths(-6),
            "ytd" => new DateTime(last.Year, 1, 1),
            "1y" => last.AddYears(-1),
            "2y" => last.AddYears(-2),
            "5y" => last.AddYears(-5),
            "10y" => last.AddYears(-10),
            _ => DateTime.MinValue
        };
        return all.Where(b => b.Date >= from).ToList();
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
            result["assetProfile"] = new { isin = s.Isin, country = MarketData.CountryName(s.Country), sector = s.Sector };
        if (MarketData.FundamentalsOf(s) is { } f)
        {
            // Números con la forma de Yahoo: {raw, fmt}; sin dato, {}.
            object R(decimal? v) => v is { } x ? new { raw = x, fmt = MarketData.Text(x, 2) } : new { };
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
            if (asked.Contains("recommendationTrend"))
                result["recommendationTrend"] = new { trend = new[] { new { period = "0m", strongBuy = r[0], buy = r[1], hold = r[2], sell = r[3], strongSell = r[4] } } };
            if (asked.Contains("summaryDetail"))
                result["summaryDetail"] = new
                {
                    dividendYield = R(f.DividendYield), dividendRate = R(f.DividendPerShare),
                    payoutRatio = R(f.DividendPerShare is { } d && s.Eps is > 0 ? Math.Round(d / s.Eps.Value, 4) : null),
                    exDividendDate = f.LastExDate is { } ex ? (object)new { raw = MarketData.Unix(ex), fmt = ex.ToString("yyyy-MM-dd") } : new { },
                    marketCap = R(f.MarketCap), trailingPE = R(f.PeRatio), forwardPE = R(f.ForwardPe), beta = R(f.Beta),
                    fiftyTwoWeekHigh = R(f.High52), fiftyTwoWeekLow = R(f.Low52)
                };
            if (asked.Contains("defaultKeyStatistics"))
                result["defaultKeyStatistics"] = new { priceToBook = R(f.PriceToBook), forwardPE = R(f.ForwardPe), beta = R(f.Beta) };
        }
        return Results.Json(new { quoteSummary = new { result = new[] { result }, error = (object?)null } });
    }
}
