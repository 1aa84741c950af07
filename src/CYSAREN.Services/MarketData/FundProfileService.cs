/*
 * Gathers data about investment funds and plans from three sources. CNMV registry data is parsed
 * from the newest local XML files into an ISIN-keyed dictionary, which is rebuilt only when those
 * file names change; without local files it is requested from the remote API. Performance metrics
 * are computed from up to five years of daily closes for a resolved history ticker and cached per
 * key for 12 hours. AI profiles are read from a shared Supabase table, or generated either
 * directly through AiTextClient and then upserted back, or through the remote proxy when no local
 * API key exists.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;

using CYSAREN.Services.AiServices;
using CYSAREN.Services.Accounts;
using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.AssetServices;
using CYSAREN.Services.Settings;
using CYSAREN.Services.SystemServices;

namespace CYSAREN.Services.MarketData;

/// <summary>Datos CNMV de un fondo (y su clase) por ISIN.</summary>
public sealed class FundCnmvInfo
{
    /// <summary>
    /// Stored as trimmed from the XML; lookups still match any casing because the catalog
    /// dictionary compares with OrdinalIgnoreCase.
    /// </summary>
    public string Isin { get; set; } = "";
    public string FundName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string EntityType { get; set; } = "";          // FI, FIL, SICAV…
    public string RegistryNumber { get; set; } = "";
    public string ManagingEntity { get; set; } = "";
    public string ManagerGroup { get; set; } = "";
    public string Depositary { get; set; } = "";
    public string RegisteredOn { get; set; } = "";        // Fecha_Inscripcion
    /// <summary>
    /// True only when the entity's ETF element reads "SI", ignoring case.
    /// </summary>
    public bool IsEtf { get; set; }
    /// <summary>
    /// Filled from the classes file; an absent Cfi element keeps whatever value the entry already
    /// had.
    /// </summary>
    public string Cfi { get; set; } = "";
    public string DataDate { get; set; } = "";            // FechaDatos del XML
}

/// <summary>Métricas calculadas con el histórico de Yahoo (mismo cálculo que en nueva inversión).</summary>
public sealed class FundMetrics
{
    /// <summary>
    /// The symbol whose price history was actually used, which can differ from the ticker or ISIN
    /// the caller passed.
    /// </summary>
    public string HistoryTicker { get; set; } = "";
    /// <summary>
    /// Latest positive close in the fetched window, with LastNavDate as its date.
    /// </summary>
    public decimal? LastNav { get; set; }
    public DateTime? LastNavDate { get; set; }
    /// <summary>
    /// Date of the earliest positive close, so a short history makes the 3Y and 5Y figures come
    /// back null.
    /// </summary>
    public DateTime? HistoryFrom { get; set; }
    /// <summary>
    /// Returns, volatility and drawdown are percentages, e.g. 12.5 means 12.5 %.
    /// </summary>
    public decimal? ReturnYtd { get; set; }
    public decimal? Return1Y { get; set; }
    public decimal? Return3YAnnualized { get; set; }
    public decimal? Return5YAnnualized { get; set; }
    public decimal? Volatility1Y { get; set; }
    /// <summary>
    /// Zero or negative: the deepest fall from a running peak.
    /// </summary>
    public decimal? MaxDrawdown { get; set; }
}

/// <summary>Ficha descriptiva obtenida por IA (Gemini + búsqueda web), compartida entre usuarios.</summary>
public sealed class FundAiProfile
{
    public const string Disclaimer = "Información orientativa obtenida con IA de fuentes públicas; puede contener errores u omisiones y no constituye asesoramiento financiero. Consulta el folleto y el documento de datos fundamentales (KID) del fondo.";

    public string Key { get; set; } = "";                 // ISIN o ticker
    /// <summary>
    /// Set when the model says so, or when category, assets or ongoing charges came back non-empty;
    /// only profiles with data are stored.
    /// </summary>
    public bool HasData { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";            // vocación / categoría
    public string ManagingEntity { get; set; } = "";
    public string AssetsUnderManagement { get; set; } = "";
    public string AssetsDate { get; set; } = "";
    public string ManagementFee { get; set; } = "";
    public string DepositaryFee { get; set; } = "";
    public string OngoingCharges { get; set; } = "";
    public int? RiskLevel { get; set; }                   // SRI/SRRI 1-7
    public string Benchmark { get; set; } = "";
    public string Distribution { get; set; } = "";        // acumulación / reparto
    public string InceptionDate { get; set; } = "";
    public string InvestmentPolicy { get; set; } = "";
    public List<string> Sources { get; set; } = [];
    /// <summary>
    /// Stamped when the model reply is parsed, not when it is saved.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; }
}

/// <summary>
/// Fondos y planes: ficha CNMV local (catálogo en CNMV/) y métricas de rentabilidad. No
/// descarga datos del sistema de fondos de la CNMV: los ficheros se mantienen descargándolos
/// a mano desde la web de la CNMV y guardándolos en la carpeta CNMV del programa.
/// </summary>
public sealed class FundProfileService
{
    /// <summary>
    /// Single shared instance; the private constructor prevents others, so the CNMV catalog and
    /// metrics cache are process-wide.
    /// </summary>
    public static FundProfileService Instance { get; } = new();
    /// <summary>
    /// One static client for every call here, including the AI proxy, so the 60-second timeout
    /// bounds each of them.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Null until the first load; afterwards replaced whole, never edited in place.
    /// </summary>
    private Dictionary<string, FundCnmvInfo>? _cnmv;
    /// <summary>
    /// Newest entity and class file names joined with "|"; a different pair forces a rebuild.
    /// </summary>
    private string? _cnmvSignature;
    /// <summary>
    /// Keyed by ticker, or ISIN when no ticker, ignoring case; null results are cached too, so a
    /// failed lookup is not retried for 12 hours.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, FundMetrics? Metrics)> _metricsCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises the compare-and-rebuild so two callers cannot both parse the XML at once.
    /// </summary>
    private readonly object _cnmvLock = new();

    private FundProfileService() { }

    /// <summary>¿Hay ficheros CNMV en la carpeta local (descargados a mano de la web de la CNMV)?</summary>
    public bool HasLocalCnmvFiles =>
        !string.IsNullOrWhiteSpace(AssetCatalogService.CnmvDataDirectory)
        && Directory.Exists(AssetCatalogService.CnmvDataDirectory);

    /// <summary>Ficha CNMV de un ISIN leída de los ficheros locales. Sin fichero local devuelve null (no se mira más allá).</summary>
    public FundCnmvInfo? GetCnmvInfoLocal(string isin)
    {
        // No local folder means null here; the remote fallback lives only in GetCnmvInfoAsync.
        if (string.IsNullOrWhiteSpace(isin) || !HasLocalCnmvFiles) return null;
        return LoadCnmv().TryGetValue(isin.Trim().ToUpperInvariant(), out var info) ? info : null;
    }

    /// <summary>Ficha CNMV de un ISIN: ficheros locales o, si no existen, la BBDD remota vía API.</summary>
    public async Task<FundCnmvInfo?> GetCnmvInfoAsync(string isin, string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(isin)) return null;
        // Local files win outright: an ISIN missing from them returns null without asking the
        // remote API.
        if (HasLocalCnmvFiles) return GetCnmvInfoLocal(isin);
        // The remote endpoint needs a bearer token, so without one the lookup simply yields null.
        if (string.IsNullOrEmpty(accessToken)) return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, RemoteApiConfig.BaseUrl + "/api/funds/cnmv/" + Uri.EscapeDataString(isin.Trim()));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _http.SendAsync(request);
            // A non-success status gives null instead of an exception.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<FundCnmvInfo>() : null;
        }
        catch
        {
            // Network errors, timeouts and unreadable JSON all end as a null result.
            return null;
        }
    }

    // Immutable once built: a rescan builds a new dictionary and swaps the reference, so readers
    // holding the old one never see it mutate while enumerating.
    private Dictionary<string, FundCnmvInfo> LoadCnmv()
    {
        // Callers check HasLocalCnmvFiles first, so the directory exists when LatestFile lists it.
        var directory = AssetCatalogService.CnmvDataDirectory;
        var entitiesFile = LatestFile(directory, "FONDREGISTRO_*.xml");
        var classesFile = LatestFile(directory, "LVFO*.XML");
        // Example: dropping a newer FONDREGISTRO file into the folder changes this string, and the
        // next lookup rebuilds the catalog.
        var signature = $"{entitiesFile}|{classesFile}";

        lock (_cnmvLock)
        {
            // Fast path: same newest files as last time, so the existing dictionary is reused.
            if (_cnmv != null && _cnmvSignature == signature) return _cnmv;

            // The CNMV files are ISO-8859-1; .NET needs the encoding provider to decode it.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // Case-insensitive keys let callers pass ISINs in any casing.
            var result = new Dictionary<string, FundCnmvInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The entities file is read first so its richer fund-level fields form the base
                // that the classes file then enriches.
                if (entitiesFile != null)
                {
                    var doc = XDocument.Load(entitiesFile);
                    // One data date per file, copied into every class entry.
                    var fechaDatos = doc.Root?.Element("FechaDatos")?.Value.Trim() ?? "";
                    foreach (var entidad in doc.Descendants("Entidad"))
                    {
                        var gestora = entidad.Element("Gestora");
                        var depositario = entidad.Element("Depositario");
                        // Each share class with an ISIN becomes its own entry, repeating the
                        // fund-level fields; a repeated ISIN keeps the last one read.
                        foreach (var clase in entidad.Descendants("Clase"))
                        {
                            var isin = clase.Element("ISIN")?.Value.Trim() ?? "";
                            if (isin.Length == 0) continue;
                            result[isin] = new FundCnmvInfo
                            {
                                Isin = isin,
                                FundName = entidad.Element("Denominacion")?.Value.Trim() ?? "",
                                ClassName = clase.Element("DenominacionClase")?.Value.Trim() ?? "",
                                EntityType = entidad.Element("Tipo")?.Value.Trim() ?? "",
                                RegistryNumber = entidad.Element("NumeroRegistro")?.Value.Trim() ?? "",
                                IsEtf = string.Equals(entidad.Element("ETF")?.Value.Trim(), "SI", StringComparison.OrdinalIgnoreCase),
                                ManagingEntity = gestora?.Element("DenominacionGestora")?.Value.Trim() ?? "",
                                ManagerGroup = gestora?.Descendants("DenominacionGrupoGestora").FirstOrDefault()?.Value.Trim() ?? "",
                                Depositary = depositario?.Element("DenominacionDepositario")?.Value.Trim() ?? "",
                                DataDate = fechaDatos
                            };
                        }
                    }
                }
                // ISINs absent from the entities file still get a minimal entry with just the name
                // from this file.
                if (classesFile != null)
                {
                    foreach (var emision in XDocument.Load(classesFile).Descendants("EMISION_IIC"))
                    {
                        var isin = emision.Element("Isin")?.Value.Trim() ?? "";
                        if (isin.Length == 0) continue;
                        if (!result.TryGetValue(isin, out var info))
                        {
                            info = new FundCnmvInfo { Isin = isin, FundName = emision.Element("Nombre")?.Value.Trim() ?? "" };
                            result[isin] = info;
                        }
                        // When the element is missing the existing value stays, because the
                        // null-coalescing falls back to it.
                        info.RegisteredOn = emision.Element("Fecha_Inscripcion")?.Value.Trim() ?? info.RegisteredOn;
                        info.Cfi = emision.Element("Cfi")?.Value.Trim() ?? info.Cfi;
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries read before the failure are kept, and that partial dictionary is cached
                // under the current signature until the files change.
                Console.WriteLine($"[FONDOS] No se pudieron leer los XML de la CNMV: {ex.Message}");
            }

            _cnmv = result;
            _cnmvSignature = signature;
            return result;
        }
    }

    // File names carry the date (…_YYYYMMDD_…), so lexicographic order is chronological.
    private static string? LatestFile(string directory, string pattern) =>
        Directory.GetFiles(directory, pattern).OrderByDescending(Path.GetFileName).FirstOrDefault();

    /// <summary>Métricas (precio, rentabilidades, volatilidad, máximo descenso) del fondo, con caché de 12 horas.</summary>
    public async Task<FundMetrics?> GetMetricsAsync(string ticker, string isin, CancellationToken cancellationToken = default)
    {
        // The ticker takes priority over the ISIN as the cache key; a null ISIN becomes an empty
        // key.
        var key = !string.IsNullOrWhiteSpace(ticker) ? ticker.Trim() : (isin ?? "");
        if (key.Length == 0) return null;

        // A cached entry younger than 12 hours is returned as is, even when it holds null.
        if (_metricsCache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.At < TimeSpan.FromHours(12))
            return cached.Metrics;

        var historyTicker = await ResolveHistoryTickerAsync(key, isin);
        FundMetrics? metrics = null;
        if (historyTicker != null)
        {
            // Five years back to today, with Unspecified kind so the dates are passed as calendar
            // days.
            var history = await new HistoricalMarketDataService()
                .GetHistoryAsync(historyTicker, DateTime.SpecifyKind(DateTime.Today.AddYears(-5), DateTimeKind.Unspecified),
                    DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified), cancellationToken);
            // Compute gives null when fewer than two usable closes come back.
            metrics = Compute(historyTicker, history);
        }
        // No lock around fetch and store: concurrent calls for one key may each fetch, and the
        // last write wins.
        _metricsCache[key] = (DateTime.UtcNow, metrics);
        return metrics;
    }

    // A plain ticker is its own history code; an ISIN needs the catalog's resolved symbol.
    private static async Task<string?> ResolveHistoryTickerAsync(string ticker, string? isin)
    {
        // A key not recognised as an ISIN is already a usable history ticker.
        if (!DividendConsultService.LooksLikeIsin(ticker)) return ticker;
        var code = ticker.Trim().ToUpperInvariant();
        try
        {
            // Approved catalog entries whose Ticker equals the ISIN may carry a DataTicker to use
            // for history.
            var entry = (await FundCatalogService.Instance.GetApprovedAsync())
                .FirstOrDefault(e => e.Ticker.Equals(code, StringComparison.OrdinalIgnoreCase));
            if (entry != null && !string.IsNullOrWhiteSpace(entry.DataTicker)) return entry.DataTicker;
        }
        catch
        {
        }
        // Catalog failures are swallowed so resolution falls through to the symbol search; a null
        // here leaves the metrics null.
        return await FundCatalogService.ResolveYahooSymbolAsync(isin ?? code);
    }

    private static FundMetrics? Compute(string historyTicker, IReadOnlyList<HistoricalPrice> history)
    {
        // Non-positive closes are dropped so no ratio below divides by zero or takes a log of
        // zero.
        var points = history.Where(h => h.Close > 0).OrderBy(h => h.Date).ToList();
        // Two points are the minimum for any return or drawdown.
        if (points.Count < 2) return null;
        var last = points[^1];

        // Simple return from the first close on or after the start date to the last, e.g. 100 then
        // 112 gives 12 %. Null when there is no such close, when it is the last close itself, or
        // when history begins more than 7 days after the start date.
        decimal? Return(DateTime from)
        {
            var start = points.FirstOrDefault(p => p.Date >= from);
            if (start == null || ReferenceEquals(start, last) || points[0].Date > from.AddDays(7)) return null;
            return (last.Close - start.Close) / start.Close * 100m;
        }

        // Compound annual rate, e.g. 100 growing to 133.1 over 3 years gives 1.331^(1/3) - 1 = 10
        // %. Same 7-day coverage rule as Return, but a start equal to the last close yields 0
        // rather than null.
        decimal? Annualized(int years)
        {
            var from = last.Date.AddYears(-years);
            var start = points.FirstOrDefault(p => p.Date >= from);
            if (start == null || points[0].Date > from.AddDays(7)) return null;
            return (decimal)((Math.Pow((double)(last.Close / start.Close), 1d / years) - 1d) * 100d);
        }

        decimal? volatility = null;
        // Closes from the last year only, counted back from the latest date, not from today.
        var oneY = points.Where(p => p.Date >= last.Date.AddYears(-1)).ToList();
        // More than 20 closes are needed before volatility is reported.
        if (oneY.Count > 20)
        {
            var logReturns = new List<double>();
            // Log returns between consecutive closes; weekends and gaps count as one step.
            for (var i = 1; i < oneY.Count; i++) logReturns.Add(Math.Log((double)(oneY[i].Close / oneY[i - 1].Close)));
            var mean = logReturns.Average();
            // Sample variance, dividing by n - 1.
            var variance = logReturns.Sum(r => (r - mean) * (r - mean)) / (logReturns.Count - 1);
            // Scaled by the square root of 252 trading days, e.g. a daily deviation of 0.01 gives
            // about 15.87 %.
            volatility = (decimal)(Math.Sqrt(variance) * Math.Sqrt(252) * 100d);
        }

        // Maximum drawdown over the trailing five years (approximation from daily closes).
        var peak = points[0].Close;
        // Starting at zero means a series that never falls reports 0, not null.
        decimal maxDrawdown = 0;
        foreach (var p in points)
        {
            // Running peak; e.g. a peak of 120 followed by 90 gives (90 - 120) / 120 = -25 %.
            if (p.Close > peak) peak = p.Close;
            var drawdown = (p.Close - peak) / peak * 100m;
            if (drawdown < maxDrawdown) maxDrawdown = drawdown;
        }

        return new FundMetrics
        {
            HistoryTicker = historyTicker,
            LastNav = last.Close,
            LastNavDate = last.Date,
            HistoryFrom = points[0].Date,
            ReturnYtd = Return(new DateTime(last.Date.Year, 1, 1)),
            Return1Y = Return(last.Date.AddYears(-1)),
            Return3YAnnualized = Annualized(3),
            Return5YAnnualized = Annualized(5),
            Volatility1Y = volatility,
            MaxDrawdown = maxDrawdown
        };
    }

    /// <summary>
    /// The ISIN is preferred over the ticker, trimmed and upper-cased, so both read and save use
    /// the same row key.
    /// </summary>
    private static string ProfileKey(string ticker, string? isin)
        => (string.IsNullOrWhiteSpace(isin) ? ticker : isin).Trim().ToUpperInvariant();

    /// <summary>Ficha IA ya guardada (en Supabase) para un fondo, sin consumir cuota.</summary>
    public async Task<FundAiProfile?> GetSavedAiProfileAsync(string ticker, string? isin)
    {
        // With neither ticker nor ISIN there is nothing to look up.
        var key = ProfileKey(ticker, isin);
        if (key.Length == 0) return null;
        try
        {
            // PostgREST filter: the row whose key equals this value, only its data column, at most
            // one row.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                SupabaseAppConfig.Default.Url + "/rest/v1/fund_ai_profile?key=eq." + Uri.EscapeDataString(key) + "&select=data&limit=1");
            // Read with the publishable key rather than the user's token, so it works signed out
            // and spends no quota.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SupabaseAppConfig.Default.PublishableKey);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // An empty array means no profile has been saved for this key yet.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return null;
            // The data column holds the serialised profile; web options match its camelCase names.
            return JsonSerializer.Deserialize<FundAiProfile>(doc.RootElement[0].GetProperty("data").GetRawText(), JsonSerializerOptions.Web);
        }
        catch
        {
            // Any failure reads as "no saved profile".
            return null;
        }
    }

    /// <summary>
    /// Genera la ficha del fondo con IA (Gemini + búsqueda web) y la guarda compartida en
    /// Supabase. Cancelable.
    /// </summary>
    public async Task<FundAiProfile> AnalyzeAiProfileAsync(string ticker, string? isin, string name,
        IEntitlementService entitlements, string? accessToken, AppLanguage language = AppLanguage.Spanish,
        CancellationToken cancellationToken = default)
    {
        var key = ProfileKey(ticker, isin);
        // Without a local API key the work goes to the remote proxy, whose server-side quota
        // applies instead.
        if (!AiTextClient.HasApiKey)
        {
            // Proxied analysis counts against the server-side quota.
            return await AnalyzeViaProxyAsync(ticker, isin, name, accessToken, language, cancellationToken);
        }

        // Direct analysis spends the user's own Gemini key: quota check stays local.
        entitlements ??= new LocalEntitlementService();
        // A null entitlement service is replaced by the local one; quota is checked before the
        // model is called.
        entitlements.EnsureAssetQuota();

        // Any language other than English or German gets Spanish text.
        var languageName = language switch
        {
            AppLanguage.English => "English",
            AppLanguage.German => "German",
            _ => "Spanish"
        };
        var system = $"You are a precise financial data assistant. Use web search to find the CURRENT official data of the investment fund requested (prospectus, KID/KIID, fund manager website, CNMV, Morningstar). Never invent figures: if a field is not found, return an empty string (or null for numbers). Write all free-text fields in {languageName}. Reply ONLY with a JSON object.";

        // The JSON template's keys are exactly the ones Parse reads back.
        var prompt = $"Fund: {name}\nISIN: {isin}\nTicker: {ticker}\n" +
            "Return this JSON:\n{\"hasData\": true|false, \"name\": \"\", \"category\": \"(vocación / categoría)\", " +
            "\"managingEntity\": \"\", \"assetsUnderManagement\": \"(patrimonio con unidad, p. ej. 1.234 M€)\", " +
            "\"assetsDate\": \"(fecha del dato)\", \"managementFee\": \"(% anual)\", \"depositaryFee\": \"(% anual)\", " +
            "\"ongoingCharges\": \"(gastos corrientes / TER %)\", \"riskLevel\": (1-7 SRI/SRRI or null), " +
            "\"benchmark\": \"\", \"distribution\": \"(acumulación o reparto)\", \"inceptionDate\": \"\", " +
            "\"investmentPolicy\": \"(2-3 frases)\", \"sources\": [\"url\"]}";

        var ai = new AiTextClient();
        var raw = await ai.GenerateAsync(prompt, system, expectJson: true, useSearchGrounding: true, cancellationToken);
        // Parse never throws: a malformed reply gives a profile with HasData false.
        var profile = Parse(key, raw);
        // Falls back to the caller's name, or the ticker when the name is null.
        profile.Name = !string.IsNullOrWhiteSpace(profile.Name) ? profile.Name : (name ?? ticker);

        // Counted after the model replied, even when the profile turned out to hold no data.
        entitlements.RegisterAssetAnalysis();
        await SaveAsync(profile, accessToken);
        return profile;
    }

    /// <summary>
    /// Builds a profile from the model text, keyed and time-stamped before parsing so even a failed
    /// parse returns a usable object.
    /// </summary>
    private static FundAiProfile Parse(string key, string raw)
    {
        var profile = new FundAiProfile { Key = key, GeneratedAtUtc = DateTime.UtcNow };
        try
        {
            using var doc = JsonDocument.Parse(JsonResponseHelper.ExtractJson(raw));
            var root = doc.RootElement;
            profile.HasData = JsonResponseHelper.GetBool(root, "hasData");
            profile.Name = JsonResponseHelper.GetString(root, "name") ?? "";
            profile.Category = JsonResponseHelper.GetString(root, "category") ?? "";
            profile.ManagingEntity = JsonResponseHelper.GetString(root, "managingEntity") ?? "";
            profile.AssetsUnderManagement = JsonResponseHelper.GetString(root, "assetsUnderManagement") ?? "";
            profile.AssetsDate = JsonResponseHelper.GetString(root, "assetsDate") ?? "";
            profile.ManagementFee = JsonResponseHelper.GetString(root, "managementFee") ?? "";
            profile.DepositaryFee = JsonResponseHelper.GetString(root, "depositaryFee") ?? "";
            profile.OngoingCharges = JsonResponseHelper.GetString(root, "ongoingCharges") ?? "";
            profile.Benchmark = JsonResponseHelper.GetString(root, "benchmark") ?? "";
            profile.Distribution = JsonResponseHelper.GetString(root, "distribution") ?? "";
            profile.InceptionDate = JsonResponseHelper.GetString(root, "inceptionDate") ?? "";
            profile.InvestmentPolicy = JsonResponseHelper.GetString(root, "investmentPolicy") ?? "";
            profile.Sources = JsonResponseHelper.GetStringArray(root, "sources");
            var risk = JsonResponseHelper.GetDecimal(root, "riskLevel");
            // Outside 1..7 or non-numeric gives null; a fractional value is truncated by the cast,
            // e.g. 4.6 becomes 4.
            profile.RiskLevel = risk is >= 1 and <= 7 ? (int?)risk : null;
            // A false or missing hasData is overridden when key fields were filled anyway.
            if (!profile.HasData) profile.HasData = profile.Category.Length > 0 || profile.AssetsUnderManagement.Length > 0 || profile.OngoingCharges.Length > 0;
        }
        catch
        {
            // Fields set before the failure stay, but the profile counts as empty and will not be
            // saved.
            profile.HasData = false;
        }
        return profile;
    }

    private static async Task SaveAsync(FundAiProfile profile, string? accessToken)
    {
        // Only profiles with data are shared, and writing needs the signed-in user's token.
        if (!profile.HasData || string.IsNullOrEmpty(accessToken)) return;
        try
        {
            // on_conflict=key together with the Prefer header below turns the insert into an
            // upsert on the key.
            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseAppConfig.Default.Url + "/rest/v1/fund_ai_profile?on_conflict=key");
            // One row: the key, the whole profile in data, and its generation time.
            request.Content = JsonContent.Create(new[] { new { key = profile.Key, data = profile, generated_at_utc = profile.GeneratedAtUtc } });
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
            // merge-duplicates replaces an existing row for the key; return=minimal asks for no
            // row in the reply.
            request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            // The status is not inspected; the response is only disposed.
            using var response = await _http.SendAsync(request);
        }
        catch
        {
            // Caching is best-effort; the profile is already returned to the caller.
        }
    }

    /// <summary>
    /// Every failure surfaces as InvalidOperationException with a message meant for the user.
    /// </summary>
    private static async Task<FundAiProfile> AnalyzeViaProxyAsync(string ticker, string? isin, string name,
        string? accessToken, AppLanguage language, CancellationToken cancellationToken)
    {
        // The proxy authenticates the user, so without a token there is no way to reach it.
        if (string.IsNullOrEmpty(accessToken)) throw new InvalidOperationException("Servicio de IA no disponible en este momento.");
        using var request = new HttpRequestMessage(HttpMethod.Post, RemoteApiConfig.BaseUrl + "/api/ai/fund-profile")
        { Content = JsonContent.Create(new { ticker, isin, name, language }) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        // 429 means the plan's quota is spent; the server's own explanation is shown when present.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException(ProblemDetail(await response.Content.ReadAsStringAsync(cancellationToken)));
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Servicio de IA no disponible en este momento.");
        // A success status with a null body is still treated as an error.
        return await response.Content.ReadFromJsonAsync<FundAiProfile>(cancellationToken) ?? throw new InvalidOperationException("Respuesta vacía del servicio de IA.");
    }

    /// <summary>
    /// Pulls the "detail" field from a JSON error body; a missing, empty or non-string field, or a
    /// body that is not JSON, falls back to the generic quota message.
    /// </summary>
    private static string ProblemDetail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var d) && d.GetString() is { Length: > 0 } t) return t;
        }
        catch { }
        return "Has agotado las consultas de análisis de tu plan.";
    }
}

/// <summary>Fila de ranking de un fondo/plan por rentabilidad (actuales frente a históricos).</summary>
public sealed class FundRankingRow
{
    /// <summary>
    /// Init-only properties: a row is filled once at creation and not changed afterwards.
    /// </summary>
    public string Ticker { get; init; } = "";
    public string Name { get; init; } = "";
    public string Sector { get; init; } = "";
    public string ManagingEntity { get; init; } = "";
    public decimal? ReturnYtd { get; init; }
    public decimal? Return6M { get; init; }
    public decimal? Return1Y { get; init; }
    public decimal? ReturnFull { get; init; }
}
