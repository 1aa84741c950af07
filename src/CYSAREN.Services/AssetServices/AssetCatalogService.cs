using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AssetServices;

/// <summary>
/// Builds and maintains a PUBLIC asset catalog in Supabase (public.asset_catalog) that aggregates
/// several free asset sources, and reads it back as a first search tier so a lookup is a plain
/// Supabase read instead of a call to a metered live provider.
///
/// Sources aggregated:
///   - CoinGecko             (/coins/list + /coins/markets for the market-cap rank)   crypto
///   - Alpha Vantage          (LISTING_STATUS, raw CSV)                                 needs a key
///   - NASDAQ Trader          (nasdaqlisted.txt / otherlisted.txt, pipe-delimited)      no key
///   - EOD Historical Data    (exchange-symbol-list/{code}, per resolved exchange)      needs a key
///   - CNMV (España)          (local FONDREGISTRO_*.xml, LVFO*.XML and LVRV*.XML files read from
///                             CnmvDataDirectory; never downloaded automatically)
///
/// Writing uses the logged-in user's access token, or the service-role key from the
/// SUPABASE_SERVICE_ROLE_KEY environment variable when no token is given. A source that fails or
/// has no key configured is skipped with a warning rather than failing the whole refresh.
/// </summary>
public sealed class AssetCatalogService
{
    /// <summary>
    /// Created eagerly. The constructor's encoding registration therefore runs before any CNMV XML
    /// is loaded.
    /// </summary>
    private static readonly AssetCatalogService _instance = new();
    public static AssetCatalogService Instance => _instance;

    private AssetCatalogService()
    {
        // Makes legacy code-page encodings available on .NET, for example to XDocument.Load on
        // files that declare one. Without it those encodings are unknown.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _http.DefaultRequestHeaders.Add("User-Agent", "CYSAREN Investor Suite/1.0");
    }

    /// <summary>
    /// One long timeout covers every download and upload done by this service.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(180) };

    /// <summary>Directorio donde el usuario ha puesto los XML públicos de la CNMV
    /// (FONDREGISTRO_*.xml, LVFO*.XML y LVRV*.XML). Vacío = omitir la fuente sin acceso a red alguna.</summary>
    public static string? CnmvDataDirectory { get; set; }

    private const string NasdaqListedUrl = "https://www.nasdaqtrader.com/dynamic/SymDir/nasdaqlisted.txt";
    private const string OtherListedUrl = "https://www.nasdaqtrader.com/dynamic/SymDir/otherlisted.txt";

    /// <summary>
    /// Rows per upsert request. Each chunk is retried and counted on its own.
    /// </summary>
    private const int ChunkSize = 500;

    /// <summary>
    /// RefreshFundamentalsAsync: how many distinct tickers' fundamentals get refreshed per run, and
    /// how long a cached row stays fresh before TryGetCachedFundamentalsAsync ignores it.
    /// </summary>
    private const int FundamentalsRefreshBudget = 20;
    /// <summary>
    /// A cached fundamentals row older than this many days is ignored on read, and its ticker sorts
    /// as due for refresh.
    /// </summary>
    private const int FundamentalsCacheTtlDays = 7;

    public async Task<AssetCatalogRefreshResult> RefreshAsync(
        string? accessToken,
        IEnumerable<string>? eodHdExchanges = null)
    {
        var result = new AssetCatalogRefreshResult();

        // A null or blank token switches to the service-role key. UploadAsync then also sends that
        // key as apikey, instead of the publishable key.
        var usingServiceRole = string.IsNullOrWhiteSpace(accessToken);
        var writeToken = usingServiceRole
            ? Environment.GetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY")
            : accessToken;

        if (string.IsNullOrWhiteSpace(writeToken))
        {
            result.Error = "Necesitas haber iniciado sesión para actualizar el catálogo " +
                           "(o tener configurada la variable de entorno " +
                           "SUPABASE_SERVICE_ROLE_KEY para la actualización automática).";
            return result;
        }

        // Rows are keyed by (Ticker, Market). A later source overwrites an earlier row with the
        // same key, except NASDAQ Trader, which only fills gaps. Changing the pass order changes
        // which source wins.
        var rows = new Dictionary<(string Ticker, string Market), CatalogRow>();

        // CoinGecko — crypto, independent of any other fetch.
        try
        {
            // Market is "CoinGecko:" plus the coin id, so coins that share a symbol stay separate
            // rows.
            var coinGeckoRows = await FetchCoinGeckoAsync();
            result.CoinGecko = coinGeckoRows.Count;
            foreach (var r in coinGeckoRows)
                rows[(r.Ticker, r.Market)] = r;
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"CoinGecko: {ex.Message}");
        }

        // CoinGecko's market-cap ranking is a separate endpoint (/coins/list has no rank at all) —
        // enrich the crypto rows already in hand with it. Best effort, exactly like the fetch above:
        // a failure on this second call only means rank stays null, the crypto rows themselves are
        // already in and get uploaded below either way.
        try
        {
            var ranks = await FetchCoinGeckoMarketCapRanksAsync();
            foreach (var r in rows.Values)
            {
                // Only CoinGecko rows carry the "CoinGecko:" prefix. Later sources cannot
                // overwrite them because their markets never use it.
                if (r.Source != "CoinGecko" || !r.Market.StartsWith("CoinGecko:", StringComparison.Ordinal)) continue;
                var coinGeckoId = r.Market["CoinGecko:".Length..];
                if (ranks.TryGetValue(coinGeckoId, out var rank))
                {
                    r.Rank = rank;
                    // Counts rows that got a rank, not pages or coins returned.
                    result.MarketCapRanked++;
                }
            }
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"CoinGecko (rank): {ex.Message}");
        }

        var avKey = ProviderKeyService.Instance.GetKey("Alpha Vantage");
        if (!string.IsNullOrWhiteSpace(avKey))
        {
            try
            {
                var avRows = await FetchAlphaVantageAsync(avKey);
                result.AlphaVantage = avRows.Count;
                foreach (var r in avRows)
                    rows[(r.Ticker, r.Market)] = r;
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"Alpha Vantage: {ex.Message}");
            }
        }
        else
        {
            result.Warnings.Add("Alpha Vantage: sin clave configurada en Configuración, omitido.");
        }

        // NASDAQ Trader — no key at all, independent of everything above. Only adds tickers the
        // earlier passes didn't already cover.
        try
        {
            var nasdaqRows = await FetchNasdaqTraderAsync();
            foreach (var r in nasdaqRows)
            {
                // TryAdd keeps an existing Alpha Vantage row for the same ticker and market. Only
                // new keys are counted.
                if (rows.TryAdd((r.Ticker, r.Market), r))
                    result.NasdaqTrader++;
            }
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"Nasdaq Trader: {ex.Message}");
        }

        // EODHD — international. Uses the exchanges passed in, or else the ones resolved against
        // the user's own EODHD exchange list.
        var eodHdKey = ProviderKeyService.Instance.GetKey("EOD Historical Data");
        if (!string.IsNullOrWhiteSpace(eodHdKey))
        {
            // A passed list, even an empty one, replaces auto-resolution entirely. Empty means no
            // EODHD download at all.
            var exchanges = eodHdExchanges?.ToArray()
                            ?? (await ResolveEodHdExchangesAsync(eodHdKey, result.Warnings)).ToArray();
            foreach (var exchange in exchanges)
            {
                try
                {
                    var hdRows = await FetchEodHdExchangeAsync(exchange, eodHdKey);
                    // Counts every row fetched, including ones that overwrite an earlier source's
                    // row.
                    result.EodHd += hdRows.Count;
                    // An EODHD row with the same ticker and market replaces the Alpha Vantage or
                    // NASDAQ Trader row.
                    foreach (var r in hdRows)
                        rows[(r.Ticker, r.Market)] = r;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"EODHD {exchange}: {ex.Message}");
                }
            }
        }
        else
        {
            result.Warnings.Add("EOD Historical Data: sin clave configurada en Configuración, omitido.");
        }

        // CNMV (España) — local XML files from CnmvDataDirectory. Their rows are keyed by ISIN under
        // market "CNMV" and overwrite any earlier row with the same key.
        if (!string.IsNullOrWhiteSpace(CnmvDataDirectory) && Directory.Exists(CnmvDataDirectory))
        {
            try
            {
                // Funds and stocks are read independently, so a bad fund file does not stop the
                // stock file.
                var fundos = FetchCnmvFondos(CnmvDataDirectory);
                result.CnmvFondos = fundos.Count;
                foreach (var r in fundos)
                    rows[(r.Ticker, r.Market)] = r;
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"CNMV fondos: {ex.Message}");
            }

            try
            {
                var valores = FetchCnmvValores(CnmvDataDirectory);
                result.CnmvValores = valores.Count;
                foreach (var r in valores)
                    rows[(r.Ticker, r.Market)] = r;
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"CNMV valores: {ex.Message}");
            }
        }
        else
        {
            result.Warnings.Add("CNMV: carpeta de datos no configurada o vacía, omitido.");
        }

        // With no rows from any source nothing is uploaded, so existing catalog rows stay as they
        // are.
        if (rows.Count == 0)
        {
            result.Error = "Ninguna fuente devolvió datos — revisa las claves de proveedor en Configuración.";
            return result;
        }

        try
        {
            // If a chunk fails, Uploaded stays 0 even though earlier chunks were already written.
            result.Uploaded = await UploadAsync(rows.Values.ToList(), writeToken, usingServiceRole);
        }
        catch (Exception ex)
        {
            result.Error = $"Error subiendo el catálogo a Supabase: {ex.Message}";
        }

        return result;
    }

    // --- CoinGecko: full crypto coin list, no filtering needed ---

    private async Task<List<CatalogRow>> FetchCoinGeckoAsync()
    {
        var rows = new List<CatalogRow>();

        using var doc = JsonDocument.Parse(await _http.GetStringAsync("https://api.coingecko.com/api/v3/coins/list"));
        foreach (var element in doc.RootElement.EnumerateArray())
        {
            var id = element.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            var symbol = element.TryGetProperty("symbol", out var symbolEl) ? symbolEl.GetString() : null;
            var name = element.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;

            // A coin without id or symbol is skipped. A missing name falls back to the symbol.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(symbol)) continue;

            rows.Add(new CatalogRow
            {
                Ticker = symbol.Trim().ToUpperInvariant(),
                Market = "CoinGecko:" + id,
                Name = name ?? symbol,
                Type = "cryptocurrency",
                Source = "CoinGecko"
            });
        }

        return rows;
    }

    /// <summary>
    /// CoinGecko's market-cap rank per coin id, read from up to four pages of /coins/markets.
    /// A page that fails or comes back empty ends the loop; the ranks gathered so far are kept.
    /// </summary>
    private async Task<Dictionary<string, int>> FetchCoinGeckoMarketCapRanksAsync()
    {
        var ranks = new Dictionary<string, int>(StringComparer.Ordinal);

        // Four pages of 250 rank at most the top 1,000 coins by market cap. The rest keep a null
        // rank.
        for (var page = 1; page <= 4; page++)
        {
            string json;
            try
            {
                json = await _http.GetStringAsync(
                    "https://api.coingecko.com/api/v3/coins/markets?vs_currency=usd" +
                    $"&order=market_cap_desc&per_page=250&page={page}&sparkline=false");
            }
            catch
            {
                break;
            }

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                break;

            foreach (var element in doc.RootElement.EnumerateArray())
            {
                var id = element.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(id)) continue;
                // Only positive integer ranks are kept. Coins CoinGecko leaves unranked are
                // skipped.
                if (!element.TryGetProperty("market_cap_rank", out var rankEl) ||
                    rankEl.ValueKind != JsonValueKind.Number || !rankEl.TryGetInt32(out var rank) || rank <= 0)
                    continue;
                ranks[id] = rank;
            }
        }

        return ranks;
    }

    // --- Alpha Vantage: full listing as plain CSV (symbol,name,exchange,assetType,...) ---

    private async Task<List<CatalogRow>> FetchAlphaVantageAsync(string apiKey)
    {
        var rows = new List<CatalogRow>();

        // The key travels in the query string, and the response is CSV rather than JSON.
        var url = "https://www.alphavantage.co/query?function=LISTING_STATUS&apikey=" + apiKey;
        var csv = await _http.GetStringAsync(url);
        // Plain-text response: a body whose first line has no "symbol" column is not a real
        // listing file and yields no rows.
        using var reader = new StringReader(csv);
        var headerLine = await reader.ReadLineAsync();
        // An empty body yields no rows.
        if (headerLine is null) return rows;
        // Headers are found by exact, case-sensitive name. A renamed column becomes -1 and falls
        // back below.
        var headers = headerLine.Split(',');
        var idxSymbol = Array.IndexOf(headers, "symbol");
        var idxName = Array.IndexOf(headers, "name");
        var idxExchange = Array.IndexOf(headers, "exchange");
        var idxType = Array.IndexOf(headers, "assetType");
        var idxStatus = Array.IndexOf(headers, "status");
        // Without a "symbol" column the body is not a listing, for example an error or notice
        // text, so it yields no rows.
        if (idxSymbol < 0) return rows;

        string? line;
        while ((line = await reader.ReadLineAsync()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var cols = SplitCsvLine(line);
            // Rows too short to hold the symbol are skipped rather than misaligned.
            if (cols.Length <= idxSymbol) continue;
            // Only currently-listed contracts.
            if (idxStatus >= 0 && idxStatus < cols.Length &&
                !cols[idxStatus].Equals("Active", StringComparison.OrdinalIgnoreCase))
                continue;
            var symbol = cols[idxSymbol].Trim();
            if (string.IsNullOrWhiteSpace(symbol)) continue;

            rows.Add(new CatalogRow
            {
                Ticker = symbol.ToUpperInvariant(),
                Market = idxExchange >= 0 && idxExchange < cols.Length ? cols[idxExchange].Trim() : "",
                Name = idxName >= 0 && idxName < cols.Length ? cols[idxName].Trim() : symbol,
                Type = idxType >= 0 && idxType < cols.Length ? cols[idxType].Trim() : "",
                // LISTING_STATUS's CSV has no currency column — every row is USD here.
                Currency = "USD",
                Source = "AlphaVantage"
            });
        }

        return rows;
    }

    // --- NASDAQ Trader: raw pipe-delimited symbol directory ---

    private async Task<List<CatalogRow>> FetchNasdaqTraderAsync()
    {
        var rows = new List<CatalogRow>();

        // Columns used:
        //   nasdaqlisted.txt: Symbol | Security Name | Test Issue | ETF
        //   otherlisted.txt:  ACT Symbol | Security Name | Exchange | Test Issue | ETF
        var nasdaqListedText = await _http.GetStringAsync(NasdaqListedUrl);
        foreach (var cols in ParsePipeFile(nasdaqListedText, out var nasdaqListedHeaders))
        {
            // Test issues are never catalogued.
            if (Col(cols, nasdaqListedHeaders, "Test Issue") == "Y") continue;
            AddNasdaqRow(rows, Col(cols, nasdaqListedHeaders, "Symbol"),
                Col(cols, nasdaqListedHeaders, "Security Name"), "NASDAQ",
                Col(cols, nasdaqListedHeaders, "ETF") == "Y");
        }

        var otherListedText = await _http.GetStringAsync(OtherListedUrl);
        foreach (var cols in ParsePipeFile(otherListedText, out var otherListedHeaders))
        {
            if (Col(cols, otherListedHeaders, "Test Issue") == "Y") continue;
            // "Exchange" is a one-letter code here — mapped to user-recognizable exchange names;
            // unknown codes are skipped.
            var market = Col(cols, otherListedHeaders, "Exchange") switch
            {
                "N" => "NYSE",
                "A" => "NYSE MKT",
                "P" => "NYSE ARCA",
                "Z" => "BATS",
                "V" => "IEX",
                _ => ""
            };
            if (market.Length == 0) continue;

            AddNasdaqRow(rows, Col(cols, otherListedHeaders, "ACT Symbol"),
                Col(cols, otherListedHeaders, "Security Name"), market,
                Col(cols, otherListedHeaders, "ETF") == "Y");
        }

        return rows;
    }

    private static void AddNasdaqRow(List<CatalogRow> rows, string? symbol, string securityName, string market, bool isEtf)
    {
        // Symbols with a "$" denote non-common issues — skipped.
        if (string.IsNullOrWhiteSpace(symbol) || symbol.Contains('$')) return;

        // Dots become hyphens, for example "BRK.B" → "BRK-B".
        var ticker = symbol.Trim().ToUpperInvariant().Replace('.', '-');

        // Security Name carries a share-class designator after " - " (e.g. "... - Common Stock"),
        // which is cut off for non-ETF rows. ETFs keep their full name as-is.
        var cleanName = securityName.Trim();
        var dash = cleanName.IndexOf(" - ", StringComparison.Ordinal);
        // Only a separator after the first character cuts the name, so a name that starts with " -
        // " stays whole.
        if (dash > 0 && !isEtf)
            cleanName = cleanName[..dash].Trim();

        rows.Add(new CatalogRow
        {
            Ticker = ticker,
            Market = market,
            Name = cleanName.Length > 0 ? cleanName : ticker,
            Country = "USA",
            Currency = "USD",
            Type = isEtf ? "ETF" : "Stock",
            Source = "NasdaqTrader"
        });
    }

    /// <summary>Splits a fully-read NASDAQ-Trader pipe-delimited file into header + body rows,
    /// dropping the trailing "File Creation Time" footer line.</summary>
    private static IEnumerable<string[]> ParsePipeFile(string text, out string[] headers)
    {
        // Empty lines are dropped. The '\r' of CRLF files is trimmed per line before splitting.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Empty text gives no headers. Every Col lookup then returns "", and every row is skipped
        // for lacking a symbol.
        headers = lines.Length > 0 ? lines[0].TrimEnd('\r').Split('|') : [];
        return
        [
            .. lines.Skip(1)
                .Select(l => l.TrimEnd('\r'))
                .Where(l => !l.StartsWith("File Creation Time", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Split('|'))
        ];
    }

    private static string Col(string[] cols, string[] headers, string name)
    {
        // Looked up by header name on every call, so a reordered column still reads correctly.
        var i = Array.IndexOf(headers, name);
        return i < 0 || i >= cols.Length ? "" : cols[i].Trim();
    }

    /// <summary>Quotes-aware CSV split (a quoted field may contain commas).</summary>
    private static string[] SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        foreach (var ch in line)
        {
            // Quote characters only switch the in-quotes state and are never copied into the
            // field. For example, a,"b,c",d gives ["a", "b,c", "d"].
            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (ch == ',' && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives a trailing empty field.
        fields.Add(current.ToString());
        return fields.ToArray();
    }

    // --- EODHD: whole exchange at once ---

    private async Task<List<CatalogRow>> FetchEodHdExchangeAsync(string exchangeCode, string apiKey)
    {
        var rows = new List<CatalogRow>();

        // The exchange code is escaped into the path. The key goes in the query string.
        var url = $"https://eodhd.com/api/exchange-symbol-list/{Uri.EscapeDataString(exchangeCode)}?api_token={apiKey}&fmt=json";
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(url));
        // A non-array response, such as an error object, gives no rows instead of throwing.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return rows;

        foreach (var element in doc.RootElement.EnumerateArray())
        {
            // Every listed row is kept, including listings of the same instrument on several venues.
            var code = element.TryGetProperty("Code", out var codeEl) ? codeEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(code)) continue;

            rows.Add(new CatalogRow
            {
                Ticker = code.Trim().ToUpperInvariant(),
                Market = element.TryGetProperty("Exchange", out var exEl) ? exEl.GetString() ?? exchangeCode : exchangeCode,
                Name = element.TryGetProperty("Name", out var nameEl) ? nameEl.GetString() ?? code : code,
                Country = element.TryGetProperty("Country", out var countryEl) ? countryEl.GetString() ?? "" : "",
                Currency = element.TryGetProperty("Currency", out var currEl) ? currEl.GetString() ?? "" : "",
                Type = element.TryGetProperty("Type", out var typeEl) ? typeEl.GetString() ?? "" : "",
                Isin = element.TryGetProperty("Isin", out var isinEl) ? isinEl.GetString() ?? "" : "",
                Source = "EODHD"
            });
        }

        return rows;
    }

    // --- CNMV (España): datos públicos locales ---
    // Ficheros XML que el usuario descarga de cnmv.es y deja en CnmvDataDirectory:
    //   FONDREGISTRO_*.xml  ("Fondos de inversión en España")  -> clases con ISIN de cada entidad
    //   LVFO*.XML           (EMISION_IIC)                       -> nombres de respaldo para fondos
    //   LVRV*.XML           (EMISION_RV, "Valores en renta variable") -> acciones
    // Nunca se descargan de forma automática; sin carpeta configurada se omite con aviso.

    /// <summary>Newest file matching a name pattern: latest file name first, then latest write time.</summary>
    private static string? FindLatestFile(string directory, string searchPattern) =>
        Directory.GetFiles(directory, searchPattern)
            .OrderByDescending(Path.GetFileName)
            .ThenByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();

    private List<CatalogRow> FetchCnmvFondos(string directory)
    {
        // Keyed by ISIN, which also becomes the ticker. A later class with the same ISIN replaces
        // the earlier one.
        var rows = new Dictionary<string, CatalogRow>(StringComparer.Ordinal); // keyed by ISIN — the ticker

        // Only the newest matching file is read. Older files in the folder are ignored.
        var fondregistro = FindLatestFile(directory, "FONDREGISTRO_*.xml");
        if (fondregistro is not null)
        {
            foreach (var entidad in XDocument.Load(fondregistro).Descendants("Entidad"))
            {
                var entidadNombre = entidad.Element("Denominacion")?.Value.Trim() ?? "";
                // The ETF flag counts only for the value "SI", in any case. Anything else, or a
                // missing element, means a plain fund.
                var etfFlag = string.Equals(entidad.Element("ETF")?.Value.Trim(), "SI", StringComparison.OrdinalIgnoreCase);
                var clases = entidad.Descendants("Clase").ToList();

                foreach (var clase in clases)
                {
                    var isin = clase.Element("ISIN")?.Value.Trim() ?? "";
                    // A class is skipped when either its ISIN or its entity name is blank.
                    if (string.IsNullOrWhiteSpace(isin) || string.IsNullOrWhiteSpace(entidadNombre)) continue;

                    var claseNombre = clase.Element("DenominacionClase")?.Value.Trim() ?? "";

                    rows[isin] = new CatalogRow
                    {
                        Ticker = isin,
                        Market = "CNMV",
                        Name = string.IsNullOrWhiteSpace(claseNombre) || clases.Count == 1
                            ? entidadNombre
                            : $"{entidadNombre} ({claseNombre})",
                        Country = "ES",
                        Currency = "EUR",
                        Type = etfFlag ? "etf" : "fund",
                        Isin = isin,
                        Source = "CNMV-Fondos"
                    };
                }
            }
        }

        // Fallback name pool only: adds funds FONDREGISTRO has no row for, never overrides one.
        var lvf = FindLatestFile(directory, "LVFO*.XML");
        if (lvf is not null)
        {
            foreach (var emision in XDocument.Load(lvf).Descendants("EMISION_IIC"))
            {
                var isin = emision.Element("Isin")?.Value.Trim() ?? "";
                var nombre = emision.Element("Nombre")?.Value.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(isin) || string.IsNullOrWhiteSpace(nombre)) continue;
                // An ISIN already taken from FONDREGISTRO is left untouched.
                if (rows.ContainsKey(isin)) continue;
                rows[isin] = new CatalogRow
                {
                    Ticker = isin,
                    Market = "CNMV",
                    Name = nombre,
                    Country = "ES",
                    Currency = "EUR",
                    Type = "fund",
                    Isin = isin,
                    Source = "CNMV-Fondos"
                };
            }
        }

        return [.. rows.Values];
    }

    private List<CatalogRow> FetchCnmvValores(string directory)
    {
        // A plain list, so repeated ISINs are all returned. In RefreshAsync the last one with the
        // same key wins.
        var rows = new List<CatalogRow>();

        var lvRv = FindLatestFile(directory, "LVRV*.XML");
        if (lvRv is null) return rows;

        foreach (var emision in XDocument.Load(lvRv).Descendants("EMISION_RV"))
        {
            var isin = emision.Element("Isin")?.Value.Trim() ?? "";
            var nombre = emision.Element("Nombre_Entidad")?.Value.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(isin) || string.IsNullOrWhiteSpace(nombre)) continue;

            rows.Add(new CatalogRow
            {
                Ticker = isin,
                Market = "CNMV",
                Name = nombre,
                Country = "ES",
                Currency = emision.Element("Moneda")?.Value.Trim() is { Length: > 0 } currency ? currency : "EUR",
                Type = "stock",
                Isin = isin,
                Source = "CNMV-Valores"
            });
        }

        return rows;
    }

    private sealed class EodHdExchangeInfo
    {
        public string Code { get; set; } = "";
        public string CountryIso2 { get; set; } = "";
    }

    private sealed class CatalogRow
    {
        /// <summary>
        /// Only CoinGecko rows ever get a rank. Every other row uploads a null rank.
        /// </summary>
        public int? Rank { get; set; }
        public string Ticker { get; set; } = "";
        public string Market { get; set; } = "";
        public string Name { get; set; } = "";
        public string Country { get; set; } = "";
        public string Currency { get; set; } = "";
        public string Type { get; set; } = "";
        public string Isin { get; set; } = "";
        public string Source { get; set; } = "";
    }

    /// <summary>
    /// GET /api/exchanges-list/ — every exchange EODHD lists for this key, with its code and
    /// ISO 3166-1 alpha-2 country.
    /// </summary>
    private async Task<List<EodHdExchangeInfo>> FetchEodHdExchangesAsync(string apiKey)
    {
        var rows = new List<EodHdExchangeInfo>();
        var url = $"https://eodhd.com/api/exchanges-list/?api_token={apiKey}&fmt=json";
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(url));
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return rows;

        foreach (var element in doc.RootElement.EnumerateArray())
        {
            var code = element.TryGetProperty("Code", out var codeEl) ? codeEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(code)) continue;
            rows.Add(new EodHdExchangeInfo
            {
                Code = code.Trim(),
                CountryIso2 = element.TryGetProperty("CountryISO2", out var countryEl) ? countryEl.GetString() ?? "" : ""
            });
        }

        return rows;
    }

    /// <summary>
    /// Candidate EODHD exchange codes per market (display name, ISO 3166-1 alpha-2 country,
    /// codes in preference order).
    /// </summary>
    private static readonly (string Name, string Country, string[] CandidateCodes)[] DefaultEodHdMarkets =
    [
        ("EE.UU.", "US", ["US"]),
        ("Reino Unido", "GB", ["LSE"]),
        ("Alemania", "DE", ["XETRA"]),
        ("Francia", "FR", ["PA"]),
        ("Países Bajos", "NL", ["AS"]),
        ("España", "ES", ["MC"]),
        ("Canadá", "CA", ["TO"]),
    ];

    /// <summary>
    /// For each market in DefaultEodHdMarkets, the first candidate code present in EODHD's own
    /// exchange list, else the first listed exchange of the same country; a market with neither is
    /// skipped with a warning. If the list cannot be fetched, every market's first candidate is
    /// used unvalidated.
    /// </summary>
    private async Task<List<string>> ResolveEodHdExchangesAsync(string apiKey, List<string> warnings)
    {
        List<EodHdExchangeInfo> exchanges;
        try
        {
            exchanges = await FetchEodHdExchangesAsync(apiKey);
        }
        catch (Exception ex)
        {
            warnings.Add($"EODHD: no se pudo comprobar la lista de mercados válidos ({ex.Message}), " +
                         "se usa el primer candidato de cada mercado sin validar.");
            // Without the exchange list, the first candidate codes are used unchecked. A code
            // missing from the plan then fails per exchange, each with its own warning.
            return DefaultEodHdMarkets.Select(m => m.CandidateCodes[0]).ToList();
        }

        // Codes are matched case-insensitively against EODHD's own list.
        var validCodes = new HashSet<string>(exchanges.Select(e => e.Code), StringComparer.OrdinalIgnoreCase);
        var resolved = new List<string>();
        foreach (var (name, countryIso2, candidates) in DefaultEodHdMarkets)
        {
            // The preferred code wins when listed. Otherwise the first exchange EODHD lists for
            // the same country is used.
            var code = candidates.FirstOrDefault(c => validCodes.Contains(c))
                       ?? exchanges.FirstOrDefault(e => string.Equals(e.CountryIso2, countryIso2, StringComparison.OrdinalIgnoreCase))?.Code;
            if (code is not null)
            {
                resolved.Add(code);
            }
            else
            {
                warnings.Add($"EODHD {name}: ni los códigos candidatos ({string.Join("/", candidates)}) ni ningún " +
                             $"mercado con país {countryIso2} existen en la lista real de EODHD (puede que no " +
                             "esté incluido en el plan contratado), omitido.");
            }
        }

        return resolved;
    }

    // --- Supabase: upsert in chunks on (ticker, market), retrying server errors ---

    private async Task<int> UploadAsync(List<CatalogRow> rows, string writeToken, bool isServiceRole)
    {
        var uploaded = 0;
        // Chunks are uploaded in order. A chunk that finally fails stops the loop, and later
        // chunks are not sent.
        for (var i = 0; i < rows.Count; i += ChunkSize)
        {
            var chunk = rows.Skip(i).Take(ChunkSize).ToList();
            // The Select is deferred, so each attempt re-runs it when serialized and updated_at is
            // taken at send time.
            var payload = chunk.Select(r => new
            {
                ticker = r.Ticker,
                market = r.Market,
                name = r.Name,
                country = r.Country,
                currency = r.Currency,
                type = r.Type,
                isin = r.Isin,
                source = r.Source,
                rank = r.Rank,
                updated_at = DateTime.UtcNow
            });

            // Three attempts in all, with waits of 2 s and then 4 s between them.
            var maxAttempts = 3;
            for (var attempt = 1; ; attempt++)
            {
                // A new request is built per attempt because a sent HttpRequestMessage cannot be
                // sent again.
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_catalog?on_conflict=ticker,market")
                {
                    Content = JsonContent.Create(payload)
                };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", writeToken);
                // A user token is paired with the publishable key. The service-role key serves as
                // both bearer and apikey.
                request.Headers.Add("apikey", isServiceRole ? writeToken : SupabaseAppConfig.Default.PublishableKey);
                request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");

                using var response = await _http.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    uploaded += chunk.Count;
                    break;
                }

                var body = await response.Content.ReadAsStringAsync();
                // Only 5xx responses are retried. A 4xx response, such as bad auth or schema,
                // fails at once.
                if ((int)response.StatusCode >= 500 && attempt < maxAttempts)
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2));
                    continue;
                }

                // Rows from chunks already uploaded stay written. The exception reaches
                // RefreshAsync as Error.
                throw new Exception($"HTTP {(int)response.StatusCode}: {body}");
            }
        }
        return uploaded;
    }

    // --- Reading ---

    /// <summary>
    /// Plain HTTP (publishable-key) read of the public catalog: an exact ticker match first, then a
    /// name/ticker substring search where every word must match. Never throws: a missing table, an
    /// unreachable Supabase, or no matching rows all just mean an empty or shorter list.
    /// </summary>
    public async Task<List<AssetSearchResult>> SearchAsync(string text, AssetType? typeFilter = null)
    {
        var results = new List<AssetSearchResult>();

        // Fund searches cover every casing of fund/ETF types stored in the catalog.
        var typeCondition = typeFilter == AssetType.Fund
            ? "&type=in.(fund,etf,mutualfund,Fund,ETF,FUND)"
            : "";

        // A null or blank text returns an empty list without any request.
        text = text?.Trim() ?? string.Empty;
        if (text.Length == 0) return results;

        // Commas and asterisks are PostgREST list and wildcard syntax, so they are blanked inside
        // each word. A word like "a,b" stays one word, "a b".
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Replace(",", " ").Replace("*", " ").Trim())
            .Where(w => w.Length > 0)
            .ToArray();
        if (words.Length == 0) return results;

        try
        {
            // The exact match uses the whole trimmed text, not the words, so a multi-word query
            // rarely hits here.
            var tickerUrl = $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_catalog" +
                            $"?ticker=eq.{Uri.EscapeDataString(text.ToUpperInvariant())}" +
                            $"{typeCondition}&select=ticker,market,name,country,currency,type,isin,source,rank" +
                            "&limit=10";
            results.AddRange(await FetchCatalogRowsWithRankFallbackAsync(tickerUrl));
        }
        catch
        {
            // No catalog/table yet — a normal state before the user ever runs RefreshAsync.
        }

        try
        {
            // Multi-word searches require every word to match within the name, or every word
            // within the ticker.
            var orClause = words.Length == 1
                ? $"or=(name.ilike.*{Uri.EscapeDataString(words[0])}*,ticker.ilike.*{Uri.EscapeDataString(words[0])}*)"
                : $"or=(and({string.Join(",", words.Select(w => $"name.ilike.*{Uri.EscapeDataString(w)}*"))}),and({string.Join(",", words.Select(w => $"ticker.ilike.*{Uri.EscapeDataString(w)}*"))}))";

            var searchUrl = $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_catalog?{orClause}{typeCondition}" +
                            "&select=ticker,market,name,country,currency,type,isin,source,rank" +
                            "&limit=50";
            // Rows already found by the exact-ticker query are not added twice.
            var found = await FetchCatalogRowsWithRankFallbackAsync(searchUrl);
            // The existing list is scanned per row, which is cheap because the queries are capped
            // at 10 and 50 rows.
            results.AddRange(found.Where(r => !results.Any(x => x.Ticker == r.Ticker && x.Market == r.Market)).ToList());
        }
        catch
        {
        }

        return results;
    }

    /// <summary>
    /// Prefers ordering by "rank asc" (nulls last); if that query fails (e.g. the rank column does
    /// not exist yet), repeats it without ordering.
    /// </summary>
    private async Task<List<AssetSearchResult>> FetchCatalogRowsWithRankFallbackAsync(string baseUrlWithoutOrder)
    {
        // Ranked rows come first. Unranked rows come last rather than first under ascending order.
        var (ranked, rows) = await FetchCatalogRowsWithStatusAsync(
            $"{baseUrlWithoutOrder}&order=rank.asc.nullslast");
        if (ranked) return rows;

        // Logged to the console only. The caller still gets the unordered rows.
        Console.WriteLine("⚠️ asset_catalog: consulta con \"order=rank...\" falló (¿falta la migración de la columna \"rank\"?) — reintentando sin ordenar.");
        return (await FetchCatalogRowsWithStatusAsync(baseUrlWithoutOrder)).Rows;
    }

    private async Task<List<AssetSearchResult>> FetchCatalogRowsAsync(string url) =>
        (await FetchCatalogRowsWithStatusAsync(url)).Rows;

    private async Task<(bool Success, List<AssetSearchResult> Rows)> FetchCatalogRowsWithStatusAsync(string url)
    {
        var results = new List<AssetSearchResult>();

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer", SupabaseAppConfig.Default.PublishableKey);
        request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);

        using var response = await _http.SendAsync(request);
        // Exceptions are not caught here. SearchAsync wraps each call in its own try.
        if (!response.IsSuccessStatusCode) return (false, results);

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            results.Add(new AssetSearchResult
            {
                Ticker = row.TryGetProperty("ticker", out var ticker) ? ticker.GetString() ?? "" : "",
                Market = row.TryGetProperty("market", out var market) ? market.GetString() ?? "" : "",
                Name = row.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                Country = row.TryGetProperty("country", out var country) ? country.GetString() ?? "" : "",
                Currency = row.TryGetProperty("currency", out var currency) ? currency.GetString() ?? "" : "",
                Type = row.TryGetProperty("type", out var type) ? type.GetString() ?? "" : "",
                Isin = row.TryGetProperty("isin", out var isin) ? isin.GetString() ?? "" : "",
                Provider = row.TryGetProperty("source", out var source) ? source.GetString() ?? "AssetCatalog" : "AssetCatalog",
                Rank = row.TryGetProperty("rank", out var rank) && rank.ValueKind == JsonValueKind.Number ? rank.GetInt32() : null,
            });
        }
        return (true, results);
    }

    /// <summary>
    /// Publishable-key read of the most recently updated catalog row for one ticker. Never throws:
    /// a missing row or any failure returns null.
    /// </summary>
    public async Task<AssetSearchResult?> TryGetCachedProfileAsync(string ticker)
    {
        ticker = ticker?.Trim().ToUpperInvariant() ?? string.Empty;
        if (ticker.Length == 0) return null;

        try
        {
            var url = $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_catalog" +
                      $"?ticker=eq.{Uri.EscapeDataString(ticker)}" +
                      "&select=ticker,market,name,country,currency,type,isin,source&order=updated_at.desc&limit=1";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", SupabaseAppConfig.Default.PublishableKey);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);

            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return null;

            var row = doc.RootElement[0];
            return new AssetSearchResult
            {
                Ticker = row.TryGetProperty("ticker", out var tickerEl) ? tickerEl.GetString() ?? "" : "",
                Market = row.TryGetProperty("market", out var market) ? market.GetString() ?? "" : "",
                Name = row.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                Country = row.TryGetProperty("country", out var country) ? country.GetString() ?? "" : "",
                Currency = row.TryGetProperty("currency", out var currency) ? currency.GetString() ?? "" : "",
                Type = row.TryGetProperty("type", out var type) ? type.GetString() ?? "" : "",
                Isin = row.TryGetProperty("isin", out var isin) ? isin.GetString() ?? "" : "",
                Provider = row.TryGetProperty("source", out var source) ? source.GetString() ?? "AssetCatalog" : "AssetCatalog",
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Publishable-key read of a single ticker's cached fundamentals snapshot
    /// (public.asset_fundamentals_cache), written only by RefreshFundamentalsAsync. Never throws:
    /// a missing, stale (older than FundamentalsCacheTtlDays), unreachable or malformed row all
    /// just mean null.
    /// </summary>
    public async Task<AssetMarketSnapshot?> TryGetCachedFundamentalsAsync(string ticker)
    {
        ticker = ticker?.Trim().ToUpperInvariant() ?? string.Empty;
        if (ticker.Length == 0) return null;

        try
        {
            var url = $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_fundamentals_cache" +
                      $"?ticker=eq.{Uri.EscapeDataString(ticker)}&select=data,updated_at&limit=1";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", SupabaseAppConfig.Default.PublishableKey);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);

            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return null;

            var row = doc.RootElement[0];
            // The time is read as UTC. A missing or unparseable updated_at does not expire the
            // row. Example: a row updated 8 days ago is past the 7-day TTL and returns null.
            if (row.TryGetProperty("updated_at", out var updatedAt) &&
                DateTime.TryParse(updatedAt.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed) &&
                DateTime.UtcNow - parsed > TimeSpan.FromDays(FundamentalsCacheTtlDays))
            {
                return null;
            }

            if (!row.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Object)
                return null;

            // The web defaults match camelCase property names case-insensitively. This must agree
            // with how UpsertFundamentalsAsync serialized the snapshot.
            return JsonSerializer.Deserialize<AssetMarketSnapshot>(dataEl.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Refreshes the shared fundamentals cache (public.asset_fundamentals_cache) for at most
    /// FundamentalsRefreshBudget tickers of the market universe per run, most overdue first.
    /// Each ticker is tried with Financial Modeling Prep first and Alpha Vantage as fallback.
    /// Needs a write token and at least one of the two provider keys; otherwise nothing happens.
    /// Never throws; returns the number of tickers written.
    /// </summary>
    public async Task<int> RefreshFundamentalsAsync(string? accessToken)
    {
        var usingServiceRole = string.IsNullOrWhiteSpace(accessToken);
        var writeToken = usingServiceRole
            ? Environment.GetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY")
            : accessToken;

        // With neither a user token nor the service-role variable, nothing is refreshed.
        if (string.IsNullOrWhiteSpace(writeToken)) return 0;

        var fmpKey = ProviderKeyService.Instance.GetKey("Financial Modeling Prep");
        var avKey = ProviderKeyService.Instance.GetKey("Alpha Vantage");
        if (string.IsNullOrWhiteSpace(fmpKey) && string.IsNullOrWhiteSpace(avKey)) return 0;

        // Tickers that differ only in case are refreshed once.
        var watchlist = MarketUniverse.AllMarkets.Select(c => c.Ticker).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var staleness = await GetFundamentalsStalenessAsync();

        // Most-overdue first (never-refreshed tickers sort as oldest of all).
        var dueTickers = watchlist.OrderBy(t => staleness.TryGetValue(t, out var last) ? last : DateTime.MinValue)
            .Take(FundamentalsRefreshBudget)
            .ToList();

        var fmpProvider = new FinancialModelingPrepProvider();
        var avProvider = new AlphaVantageProvider();
        var refreshed = 0;
        foreach (var ticker in dueTickers)
        {
            try
            {
                // Alpha Vantage is tried only when FMP returns null. An exception from FMP skips
                // the ticker without the fallback.
                var snapshot = await fmpProvider.GetFundamentalSnapshotAsync(ticker)
                               ?? await avProvider.GetFundamentalSnapshotAsync(ticker);
                // A snapshot with no consensus, dividends or financials is not written. Its
                // timestamp is not refreshed, so the ticker stays due next run.
                if (snapshot is null || (snapshot.Consensus is null && snapshot.Dividends is null && snapshot.Financials is null)) continue;
                // A failed write throws into the catch, so the ticker is not counted.
                await UpsertFundamentalsAsync(ticker, snapshot, writeToken, usingServiceRole);
                refreshed++;
            }
            catch
            {
            }
        }

        return refreshed;
    }

    private async Task<Dictionary<string, DateTime>> GetFundamentalsStalenessAsync()
    {
        var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Publishable-key read of every cached ticker's last update time.
            var url = $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_fundamentals_cache?select=ticker,updated_at";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", SupabaseAppConfig.Default.PublishableKey);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);

            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return result;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                var ticker = row.TryGetProperty("ticker", out var tickerEl) ? tickerEl.GetString() : null;
                if (!string.IsNullOrWhiteSpace(ticker) && row.TryGetProperty("updated_at", out var updatedAt) &&
                    DateTime.TryParse(updatedAt.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    // The case-insensitive dictionary matches universe tickers whatever casing the
                    // cache stored.
                    result[ticker] = parsed;
                }
            }
        }
        catch
        {
        }

        return result;
    }

    private async Task UpsertFundamentalsAsync(string ticker, AssetMarketSnapshot snapshot, string writeToken, bool isServiceRole)
    {
        // Upsert on ticker via PostgREST's merge-duplicates resolution.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_fundamentals_cache?on_conflict=ticker")
        {
            Content = JsonContent.Create(new[]
            {
                new { ticker = ticker.ToUpperInvariant(), data = snapshot, updated_at = DateTime.UtcNow }
            })
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", writeToken);
        // The same token pairing as UploadAsync: the service-role key doubles as apikey, and a
        // user token pairs with the publishable key.
        request.Headers.Add("apikey", isServiceRole ? writeToken : SupabaseAppConfig.Default.PublishableKey);
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");

        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"HTTP {(int)response.StatusCode}: {body}");
        }
    }
}
