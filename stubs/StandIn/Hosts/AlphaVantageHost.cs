// Stand-in de Alpha Vantage (www.alphavantage.co/query): SYMBOL_SEARCH, GLOBAL_QUOTE, OVERVIEW y LISTING_STATUS.
// Cualquier apikey no vacía vale; sin ella responde el "Error Message" de Alpha Vantage.
using System.Text;

namespace StandIn.Hosts;

public static class AlphaVantageHost
{
    public const string Host = "www.alphavantage.co";

    public static void Map(WebApplication app)
        => app.MapGet("/query", (string? function, string? symbol, string? keywords, string? apikey) =>
        {
            if (string.IsNullOrWhiteSpace(apikey))
                return Error("the parameter apikey is invalid or missing. Please claim your free API key on (https://www.alphavantage.co/support/#api-key). It should take less than 20 seconds.");

            // Each match has only fields 1 to 4 and 8; Alpha Vantage's SYMBOL_SEARCH also returns
            // 5. marketOpen, 6. marketClose, 7. timezone and 9. matchScore.
            return function switch
            {
                "SYMBOL_SEARCH" => Results.Json(new
                {
                    bestMatches = MarketData.Search(keywords)
                        .Where(s => s.Type is "EQUITY" or "ETF" or "MUTUALFUND")
                        .Select(s => new Dictionary<string, string>
                        {
                            ["1. symbol"] = s.Symbol,
                            ["2. name"] = s.Name,
                            ["3. type"] = s.Type switch { "EQUITY" => "Equity", "ETF" => "ETF", _ => "Mutual Fund" },
                            ["4. region"] = MarketData.CountryName(s.Country),
                            ["8. currency"] = s.Currency
                        })
                }),
                "GLOBAL_QUOTE" => GlobalQuote(symbol),
                "OVERVIEW" => Overview(symbol),
                "LISTING_STATUS" => ListingStatus(),
                _ => Error($"This API function ({function}) does not exist.")
            };
        }).RequireHost(Host);

    private static IResult Error(string message) => Results.Json(new Dictionary<string, string> { ["Error Message"] = message });

    private static IResult GlobalQuote(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return Error("Invalid API call. Please retry or visit the documentation (https://www.alphavantage.co/documentation/) for GLOBAL_QUOTE.");

        // Only fields 05, 08, 09 and 10 are filled; Alpha Vantage also sends 01. symbol, open,
        // high, low, volume and latest trading day.
        var quote = new Dictionary<string, string>();
        if (MarketData.Find(symbol) is { } s && MarketData.Quote(s) is { } q)
        {
            var change = q.Last.Close - q.Previous.Close;
            quote["05. price"] = MarketData.Text(q.Last.Close);
            quote["08. previous close"] = MarketData.Text(q.Previous.Close);
            quote["09. change"] = MarketData.Text(change);
            quote["10. change percent"] = MarketData.Text(q.Previous.Close == 0 ? 0 : change / q.Previous.Close * 100) + "%";
        }
        // Símbolo desconocido: Alpha Vantage responde un "Global Quote" vacío.
        return Results.Json(new Dictionary<string, object> { ["Global Quote"] = quote });
    }

    private static IResult Overview(string? symbol)
    {
        // Solo acciones; cualquier otro símbolo recibe {} como en Alpha Vantage.
        if (MarketData.Find(symbol) is not { } s || MarketData.FundamentalsOf(s) is not { } f)
            return Results.Json(new Dictionary<string, string>());

        static string T(decimal? v) => v is null ? "None" : MarketData.Text(v.Value, v.Value == Math.Round(v.Value) ? 0 : 4);
        string Rating(int i) => f.Ratings.Length > i ? f.Ratings[i].ToString() : "-";
        // Many OVERVIEW fields that Alpha Vantage sends, such as Description, Sector, Industry and
        // FiscalYearEnd, are absent here.
        return Results.Json(new Dictionary<string, string>
        {
            ["Symbol"] = s.Symbol, ["Name"] = s.Name, ["ISIN"] = s.Isin,
            ["Exchange"] = s.Market, ["Currency"] = s.Currency, ["Country"] = MarketData.CountryName(s.Country),
            ["MarketCapitalization"] = T(f.MarketCap), ["EBITDA"] = T(f.Ebitda),
            ["PERatio"] = T(f.PeRatio), ["ForwardPE"] = T(f.ForwardPe), ["PriceToBookRatio"] = T(f.PriceToBook),
            ["Beta"] = T(f.Beta), ["ProfitMargin"] = T(f.ProfitMargin), ["ReturnOnEquityTTM"] = T(f.ReturnOnEquity),
            ["QuarterlyRevenueGrowthYOY"] = T(f.RevenueGrowth), ["DividendPerShare"] = T(f.DividendPerShare),
            ["DividendYield"] = T(f.DividendYield), ["ExDividendDate"] = f.LastExDate?.ToString("yyyy-MM-dd") ?? "None",
            ["52WeekHigh"] = T(f.High52), ["52WeekLow"] = T(f.Low52), ["AnalystTargetPrice"] = T(f.TargetPrice),
            ["AnalystRatingStrongBuy"] = Rating(0), ["AnalystRatingBuy"] = Rating(1), ["AnalystRatingHold"] = Rating(2),
            ["AnalystRatingSell"] = Rating(3), ["AnalystRatingStrongSell"] = Rating(4)
        });
    }

    /// <summary>CSV de los valores cotizados en EE.UU. (acciones y ETF), todos activos.</summary>
    private static IResult ListingStatus()
    {
        // Alpha Vantage's LISTING_STATUS also has ipoDate and delistingDate columns and a state
        // parameter for delisted listings; here there are neither.
        var csv = new StringBuilder("symbol,name,exchange,assetType,status\r\n");
        foreach (var s in MarketData.Securities.Where(s => s.Country == "US" && s.Type is "EQUITY" or "ETF"))
            csv.Append($"{s.Symbol},{s.Name},{s.Market},{(s.Type == "ETF" ? "ETF" : "Stock")},Active\r\n");
        return Results.Text(csv.ToString(), "text/csv");
    }
}
