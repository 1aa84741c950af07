// Stand-in de Nasdaq Trader (www.nasdaqtrader.com/dynamic/SymDir): nasdaqlisted.txt y otherlisted.txt,
// ficheros con "|" hechos con las acciones y ETF de EE.UU. de data/tickers.csv, con su pie "File Creation Time".
using System.Text;

namespace StandIn.Hosts;

public static class NasdaqTraderHost
{
    public const string Host = "www.nasdaqtrader.com";

    public static void Map(WebApplication app)
    {
        // The real nasdaqlisted.txt also has Market Category, Financial Status, Round Lot Size and
        // NextShares columns; otherlisted.txt also has CQS Symbol, Round Lot Size and NASDAQ
        // Symbol.
        app.MapGet("/dynamic/SymDir/nasdaqlisted.txt", () => File(
            "Symbol|Security Name|Test Issue|ETF",
            s => s.Exchange is "NMS" or "NGM" or "NCM",
            s => $"{s.Symbol}|{SecurityName(s)}|N|{Etf(s)}"))
            .RequireHost(Host);

        app.MapGet("/dynamic/SymDir/otherlisted.txt", () => File(
            "ACT Symbol|Security Name|Exchange|ETF|Test Issue",
            s => s.Exchange is "NYQ" or "PCX" or "ASE" or "BTS",
            s => $"{s.Symbol}|{SecurityName(s)}|{s.Exchange switch { "NYQ" => "N", "PCX" => "P", "ASE" => "A", _ => "Z" }}|{Etf(s)}|N"))
            .RequireHost(Host);
    }

    private static string Etf(Security s) => s.Type == "ETF" ? "Y" : "N";

    private static string SecurityName(Security s) => s.Type == "ETF" ? s.Name : s.Name + " - Common Stock";

    private static IResult File(string header, Func<Security, bool> listed, Func<Security, string> line)
    {
        var text = new StringBuilder(header).Append("\r\n");
        foreach (var s in MarketData.Securities.Where(s => s.Country == "US" && s.Type is "EQUITY" or "ETF").Where(listed))
            text.Append(line(s)).Append("\r\n");
        text.Append($"File Creation Time: {DateTime.UtcNow:MMddyyyyHH:mm}").Append('|', header.Count(c => c == '|')).Append("\r\n");
        return Results.Text(text.ToString(), "text/plain");
    }
}
