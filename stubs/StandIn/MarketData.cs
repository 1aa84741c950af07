// Datos propios de los stand-ins de mercado (Yahoo, Alpha Vantage, EODHD, Finnhub, Twelve Data, OpenFIGI,
// CoinGecko, Nasdaq Trader, FRED): data/tickers.csv (ficha de cada valor), data/<SÍMBOLO>.csv (precios
// diarios) y data/fred.csv (series macro mensuales). Cotizaciones, históricos, dividendos y ratios se
// calculan aquí a partir de esos ficheros; cada host solo les da la forma de su API.
using System.Collections.Concurrent;
using System.Globalization;

namespace StandIn;

public sealed record Bar(DateTime Date, decimal Open, decimal High, decimal Low, decimal Close, long Volume);

public sealed record Dividend(DateTime ExDate, DateTime PaymentDate, decimal Amount);

public sealed record Fundamentals(
    decimal MarketCap, decimal? PeRatio, decimal? ForwardPe, decimal? PriceToBook, decimal? Beta,
    decimal? ProfitMargin, decimal? ReturnOnEquity, decimal? RevenueGrowth, decimal? Ebitda,
    decimal High52, decimal Low52, decimal? DividendPerShare, decimal? DividendYield, DateTime? LastExDate,
    decimal? TargetPrice, int[] Ratings);

/// <summary>Un valor de data/tickers.csv con su serie de precios.</summary>
public sealed class Security
{
    public string Symbol { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Código de mercado de Yahoo (NMS, MCE, PCX, NAS, CCC, CCY).</summary>
    public string Exchange { get; init; } = "";
    /// <summary>Nombre del mercado (NASDAQ, BME, NYSE ARCA…).</summary>
    public string Market { get; init; } = "";
    /// <summary>Código de mercado de EODHD (US, MC, CC, FOREX).</summary>
    public string Eod { get; init; } = "";
    public string Currency { get; init; } = "";
    /// <summary>quoteType de Yahoo: EQUITY, ETF, MUTUALFUND, CRYPTOCURRENCY, CURRENCY.</summary>
    public string Type { get; init; } = "";
    public string Isin { get; init; } = "";
    /// <summary>País ISO 3166-1 alfa-2.</summary>
    public string Country { get; init; } = "";
    public decimal? Shares { get; init; }
    public decimal? Eps { get; init; }
    public decimal? BookValue { get; init; }
    public decimal? Revenue { get; init; }
    public decimal? Ebitda { get; init; }
    public decimal? RevenueGrowth { get; init; }
    public decimal? AnnualDividend { get; init; }
    public int[] DividendMonths { get; init; } = [];
    /// <summary>Recomendaciones de analistas: fuerte compra, compra, mantener, venta, fuerte venta.</summary>
    public int[] Ratings { get; init; } = [];
    public decimal? TargetPrice { get; init; }
    public List<Bar> AllBars { get; init; } = [];

    /// <summary>Símbolo sin sufijo de mercado (SAN.MC → SAN, BTC-USD → BTC).</summary>
    public string BaseSymbol => Symbol.Split('.', '-', '=')[0];

    /// <summary>Sesiones hasta hoy: el stand-in no conoce precios futuros.</summary>
    public List<Bar> Bars => AllBars.Where(b => b.Date <= DateTime.Today).ToList();
}

public static class MarketData
{
    private static readonly string _dataDir = Path.Combine(AppContext.BaseDirectory, "data");
    private static readonly CultureInfo _inv = CultureInfo.InvariantCulture;
    private static readonly ConcurrentDictionary<string, Security?> _derived = new(StringComparer.OrdinalIgnoreCase);

    public static readonly IReadOnlyList<Security> Securities = LoadSecurities();

    /// <summary>Series FRED: id → (fecha, valor) ascendente.</summary>
    public static readonly IReadOnlyDictionary<string, List<(DateTime Date, string Value)>> Fred = LoadFred();

    public static readonly Dictionary<string, string> CountryNames = new()
    {
        ["US"] = "United States", ["ES"] = "Spain", ["IE"] = "Ireland", ["DE"] = "Germany"
    };

    public static string CountryName(string iso2) => CountryNames.GetValueOrDefault(iso2, iso2);

    /// <summary>Segundos Unix de una fecha de sesión (medianoche UTC).</summary>
    public static long Unix(DateTime date) => new DateTimeOffset(date.Date, TimeSpan.Zero).ToUnixTimeSeconds();

    /// <summary>Número con punto decimal y los decimales pedidos, como lo envían las API en texto.</summary>
    public static string Text(decimal value, int decimals = 4) => value.ToString("F" + decimals, _inv);

    /// <summary>Valor por símbolo exacto; un par de divisas "ABCXYZ=X" que no esté se deriva invirtiendo "XYZABC=X".</summary>
    public static Security? Find(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return null;
        var s = symbol.Trim();
        var hit = Securities.FirstOrDefault(x => x.Symbol.Equals(s, StringComparison.OrdinalIgnoreCase));
        if (hit is not null) return hit;
        if (s.Length != 8 || !s.EndsWith("=X", StringComparison.OrdinalIgnoreCase)) return null;
        return _derived.GetOrAdd(s.ToUpperInvariant(), Invert);
    }

    /// <summary>Valor por símbolo exacto o, si el símbolo no lleva sufijo, por su símbolo base.</summary>
    public static Security? FindLoose(string? symbol)
        => Find(symbol) ?? Securities.FirstOrDefault(x =>
            !string.IsNullOrWhiteSpace(symbol) && x.BaseSymbol.Equals(symbol.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Búsqueda por símbolo, ISIN o nombre: primero el símbolo exacto, luego el prefijo, luego el resto.</summary>
    public static List<Security> Search(string? text)
    {
        var q = (text ?? "").Trim();
        if (q.Length == 0) return [];
        int Score(Security s) =>
            s.Symbol.Equals(q, StringComparison.OrdinalIgnoreCase) || s.Isin.Equals(q, StringComparison.OrdinalIgnoreCase) ? 0
            : s.Symbol.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 1
            : s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ? 2
            : 9;
        return Securities.Select(s => (s, score: Score(s))).Where(x => x.score < 9)
            .OrderBy(x => x.score).ThenBy(x => x.s.Symbol).Select(x => x.s).ToList();
    }

    /// <summary>Última sesión y la anterior (null si la serie está vacía).</summary>
    public static (Bar Last, Bar Previous)? Quote(Security s)
    {
        var bars = s.Bars;
        if (bars.Count == 0) return null;
        return (bars[^1], bars.Count > 1 ? bars[^2] : bars[^1]);
    }

    public static List<Bar> History(Security s, DateTime from, DateTime to)
        => s.Bars.Where(b => b.Date >= from.Date && b.Date <= to.Date).ToList();

    /// <summary>
    /// Dividendos pagados: el dividendo anual repartido a partes iguales en los meses de pago; fecha ex el primer
    /// día hábil desde el 10 de cada mes, pago 14 días después. Solo fechas ex dentro de la serie y hasta hoy.
    /// </summary>
    public static List<Dividend> Dividends(Security s)
    {
        var list = new List<Dividend>();
        var bars = s.Bars;
        if (s.AnnualDividend is not { } annual || s.DividendMonths.Length == 0 || bars.Count == 0) return list;
        var amount = Math.Round(annual / s.DividendMonths.Length, 4);
        for (var year = bars[0].Date.Year; year <= DateTime.Today.Year; year++)
        {
            foreach (var month in s.DividendMonths)
            {
                var ex = new DateTime(year, month, 10);
                while (ex.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) ex = ex.AddDays(1);
                if (ex >= bars[0].Date && ex <= DateTime.Today)
                    list.Add(new Dividend(ex, ex.AddDays(14), amount));
            }
        }
        return list;
    }

    /// <summary>Ratios de una acción calculados con su ficha y su último cierre; null si no es una acción.</summary>
    public static Fundamentals? FundamentalsOf(Security s)
    {
        if (s.Type != "EQUITY" || s.Eps is null || Quote(s) is not { } q) return null;
        var price = q.Last.Close;
        var year = s.Bars.Where(b => b.Date > q.Last.Date.AddYears(-1)).ToList();
        var dividends = Dividends(s);
        return new Fundamentals(
            MarketCap: Math.Round(price * (s.Shares ?? 0)),
            PeRatio: Ratio(price, s.Eps),
            ForwardPe: Ratio(price, s.Eps * (1 + (s.RevenueGrowth ?? 0))),
            PriceToBook: Ratio(price, s.BookValue),
            Beta: BetaAgainst(s, Find("SPY")),
            ProfitMargin: s.Revenue is > 0 ? Math.Round(s.Eps.Value * (s.Shares ?? 0) / s.Revenue.Value, 4) : null,
            ReturnOnEquity: s.BookValue is > 0 ? Math.Round(s.Eps.Value / s.BookValue.Value, 4) : null,
            RevenueGrowth: s.RevenueGrowth,
            Ebitda: s.Ebitda,
            High52: year.Max(b => b.High),
            Low52: year.Min(b => b.Low),
            DividendPerShare: s.AnnualDividend,
            DividendYield: s.AnnualDividend is { } d && price > 0 ? Math.Round(d / price, 4) : null,
            LastExDate: dividends.Count > 0 ? dividends[^1].ExDate : null,
            TargetPrice: s.TargetPrice,
            Ratings: s.Ratings);
    }

    private static decimal? Ratio(decimal price, decimal? per) => per is > 0 ? Math.Round(price / per.Value, 2) : null;

    /// <summary>Beta de los rendimientos diarios del último año frente a los de la referencia.</summary>
    private static decimal? BetaAgainst(Security s, Security? reference)
    {
        if (reference is null) return null;
        var refClose = reference.Bars.ToDictionary(b => b.Date, b => (double)b.Close);
        var pairs = new List<(double X, double Y)>();
        var bars = s.Bars.TakeLast(253).ToList();
        for (var i = 1; i < bars.Count; i++)
        {
            if (refClose.TryGetValue(bars[i].Date, out var r1) && refClose.TryGetValue(bars[i - 1].Date, out var r0))
                pairs.Add((r1 / r0 - 1, (double)(bars[i].Close / bars[i - 1].Close) - 1));
        }
        if (pairs.Count < 20) return null;
        double mx = pairs.Average(p => p.X), my = pairs.Average(p => p.Y);
        var cov = pairs.Sum(p => (p.X - mx) * (p.Y - my));
        var variance = pairs.Sum(p => (p.X - mx) * (p.X - mx));
        return variance == 0 ? null : Math.Round((decimal)(cov / variance), 3);
    }

    private static Security? Invert(string symbol)
    {
        var direct = Securities.FirstOrDefault(x =>
            x.Symbol.Equals(symbol[3..6] + symbol[..3] + "=X", StringComparison.OrdinalIgnoreCase));
        if (direct is null) return null;
        static decimal Inv(decimal v) => v == 0 ? 0 : Math.Round(1m / v, 4);
        return new Security
        {
            Symbol = symbol, Name = symbol[..3] + "/" + symbol[3..6], Exchange = direct.Exchange, Market = direct.Market,
            Eod = direct.Eod, Currency = symbol[3..6], Type = direct.Type,
            AllBars = direct.AllBars.Select(b => new Bar(b.Date, Inv(b.Open), Inv(b.Low), Inv(b.High), Inv(b.Close), 0)).ToList()
        };
    }

    /// <summary>Líneas de un fichero de data/ sin su línea de comentario (#): la primera es la cabecera.</summary>
    internal static string[] ReadData(string file)
        => File.ReadAllLines(Path.Combine(_dataDir, file)).Where(l => !l.StartsWith('#')).ToArray();

    private static List<Security> LoadSecurities()
    {
        var lines = ReadData("tickers.csv");
        var head = lines[0].Split(',');
        var list = new List<Security>();
        foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
        {
            var cols = line.Split(',');
            string Col(string name) => cols[Array.IndexOf(head, name)];
            decimal? Num(string name) => decimal.TryParse(Col(name), NumberStyles.Any, _inv, out var v) ? v : null;
            int[] Ints(string name, char sep) =>
                Col(name).Split(sep, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            list.Add(new Security
            {
                Symbol = Col("symbol"), Name = Col("name"), Exchange = Col("exchange"), Market = Col("market"),
                Eod = Col("eod"), Currency = Col("currency"), Type = Col("type"), Isin = Col("isin"),
                Country = Col("country"), Shares = Num("shares"), Eps = Num("eps"),
                BookValue = Num("bookValue"), Revenue = Num("revenue"), Ebitda = Num("ebitda"),
                RevenueGrowth = Num("revenueGrowth"), AnnualDividend = Num("dividend"),
                DividendMonths = Ints("divMonths", '|'), Ratings = Ints("ratings", '/'), TargetPrice = Num("target"),
                AllBars = LoadBars(Col("symbol"))
            });
        }
        return list;
    }

    private static List<Bar> LoadBars(string symbol)
        => ExtendToToday(ReadData(symbol + ".csv").Skip(1).Where(l => l.Length > 0)
            .Select(l => l.Split(','))
            .Select(c => new Bar(DateTime.ParseExact(c[0], "yyyy-MM-dd", _inv), decimal.Parse(c[1], _inv),
                decimal.Parse(c[2], _inv), decimal.Parse(c[3], _inv), decimal.Parse(c[4], _inv), long.Parse(c[5], _inv)))
            .OrderBy(b => b.Date).ToList());

    /// <summary>
    /// Tras el último día del fichero la serie sigue hasta hoy repitiendo los rendimientos de 52 semanas antes,
    /// para que siempre haya sesiones recientes; las fechas del fichero no cambian.
    /// </summary>
    private static List<Bar> ExtendToToday(List<Bar> bars)
    {
        var index = bars.Select((b, i) => (b.Date, i)).ToDictionary(x => x.Date, x => x.i);
        for (var day = bars[^1].Date.AddDays(1); day <= DateTime.Today; day = day.AddDays(1))
        {
            if (!index.TryGetValue(day.AddDays(-364), out var source) || source == 0)
                continue;
            var (from, before) = (bars[source], bars[source - 1]);
            var scale = bars[^1].Close / before.Close;
            index[day] = bars.Count;
            bars.Add(new Bar(day, Round(from.Open * scale), Round(from.High * scale), Round(from.Low * scale), Round(from.Close * scale), from.Volume));
        }
        return bars;

        static decimal Round(decimal value) => Math.Round(value, 4);
    }

    private static Dictionary<string, List<(DateTime, string)>> LoadFred()
    {
        var lines = ReadData("fred.csv");
        var head = lines[0].Split(',');
        var series = head.Skip(1).ToDictionary(h => h, _ => new List<(DateTime, string)>(), StringComparer.OrdinalIgnoreCase);
        foreach (var cols in lines.Skip(1).Where(l => l.Length > 0).Select(l => l.Split(',')))
        {
            var date = DateTime.ParseExact(cols[0], "yyyy-MM-dd", _inv);
            for (var i = 1; i < head.Length; i++)
                series[head[i]].Add((date, cols[i].Length == 0 ? "." : cols[i]));
        }
        return series;
    }
}
