// Stand-in de la API remota de CYSAREN (RemoteApiConfig.BaseUrl: https://remote-api.example, o el host de
// CYSAREN_WEB_API_URL). Exige el Bearer de una sesión vigente del stand-in de Supabase (401 si no). Los análisis
// por IA descuentan la cuota del servidor (plan de entitlements, créditos de recarga): sin cuota → 429 {detail}.
//   POST /api/ai/asset-analysis    {ticker,name,market} → AssetAiAnalysis (tendencia del último año de MarketData)
//   POST /api/ai/dividend-analysis {ticker,name,market} → AssetDividendAnalysis (dividendos de MarketData)
//   POST /api/ai/fund-profile      {ticker,isin,name,language} → FundAiProfile (data/funds.csv)
//   GET  /api/funds/cnmv/{isin}    → FundCnmvInfo (data/funds.csv); ISIN desconocido → 404
using System.Text.Json.Nodes;
using static StandIn.Hosts.SupabaseHost;

namespace StandIn.Hosts;

public static class RemoteApiHost
{
    internal static readonly string[] Months =
        ["enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"];

    private static readonly Lazy<List<Dictionary<string, string>>> _funds = new(() =>
    {
        var lines = MarketData.ReadData("funds.csv");
        var head = lines[0].Split(';');
        return lines.Skip(1).Where(l => l.Length > 0)
            .Select(l => head.Zip(l.Split(';')).ToDictionary(p => p.First, p => p.Second)).ToList();
    });

    public static void Map(WebApplication app)
    {
        var url = Environment.GetEnvironmentVariable("CYSAREN_WEB_API_URL");
        var g = app.MapGroup("").RequireHost(string.IsNullOrWhiteSpace(url) ? "remote-api.example" : new Uri(url).Host);
        g.MapPost("/api/ai/asset-analysis", (HttpRequest r) => Analysis(r, AssetAnalysis));
        g.MapPost("/api/ai/dividend-analysis", (HttpRequest r) => Analysis(r, DividendAnalysis));
        g.MapPost("/api/ai/fund-profile", (HttpRequest r) => Analysis(r, b =>
        {
            var profile = FundProfile(Str(b["isin"]) is { Length: > 0 } isin ? isin : Str(b["ticker"]), Str(b["name"]));
            profile["key"] = (Str(b["isin"]) is { Length: > 0 } k ? k : Str(b["ticker"]))!.Trim().ToUpperInvariant();
            profile["generatedAtUtc"] = DateTime.UtcNow.ToString("O");
            return profile;
        }));
        g.MapGet("/api/funds/cnmv/{isin}", (HttpRequest r, string isin) =>
        {
            if (UserOf(Bearer(r)) is null) return Detail(401, "Sesión no válida o caducada.");
            if (Fund(isin) is not { } f) return Detail(404, "ISIN no encontrado en el registro de la CNMV.");
            return Json(new JsonObject
            {
                ["isin"] = f["isin"], ["fundName"] = f["fund_name"], ["className"] = f["class_name"], ["entityType"] = f["entity_type"],
                ["registryNumber"] = f["registry"], ["managingEntity"] = f["managing_entity"], ["managerGroup"] = f["manager_group"],
                ["depositary"] = f["depositary"], ["registeredOn"] = f["registered_on"], ["isEtf"] = f["is_etf"] == "SI",
                ["cfi"] = f["cfi"], ["dataDate"] = f["aum_date"],
            });
        });
    }

    private static string Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") ? a[7..].Trim() : "";

    private static IResult Detail(int status, string detail) => Json(new JsonObject { ["detail"] = detail }, status);

    private static async Task<IResult> Analysis(HttpRequest r, Func<JsonObject, JsonObject> build)
    {
        var body = await Body(r);
        if (UserOf(Bearer(r)) is not { } user) return Detail(401, "Sesión no válida o caducada.");
        if (string.IsNullOrWhiteSpace(Str(body["ticker"])) && string.IsNullOrWhiteSpace(Str(body["isin"])))
            return Detail(400, "Falta el ticker.");
        if (!TryCountAnalysis(user)) return Detail(429, "Has agotado las consultas de análisis de tu plan.");
        return Json(build(body));
    }

    internal static Dictionary<string, string>? Fund(string? isin) =>
        _funds.Value.FirstOrDefault(f => f["isin"].Equals(isin?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Ficha de fondo (forma de FundAiProfile) con los datos de data/funds.csv; sin fila, hasData=false.</summary>
    internal static JsonObject FundProfile(string? isin, string? name)
    {
        var f = Fund(isin);
        string F(string col) => f?[col] ?? "";
        return new JsonObject
        {
            ["hasData"] = f is not null, ["name"] = f is null ? name ?? "" : F("fund_name"), ["category"] = F("category"),
            ["managingEntity"] = F("managing_entity"), ["assetsUnderManagement"] = F("aum"), ["assetsDate"] = F("aum_date"),
            ["managementFee"] = F("management_fee"), ["depositaryFee"] = F("depositary_fee"), ["ongoingCharges"] = F("ongoing_charges"),
            ["riskLevel"] = int.TryParse(F("risk"), out var risk) ? risk : null, ["benchmark"] = F("benchmark"),
            ["distribution"] = F("distribution"), ["inceptionDate"] = F("inception"), ["investmentPolicy"] = F("policy"),
            ["sources"] = f is null ? new JsonArray() : new JsonArray($"https://www.cnmv.es/portal/Consultas/IIC/Fondo?isin={F("isin")}"),
        };
    }

    private static JsonObject AssetAnalysis(JsonObject b)
    {
        var ticker = Str(b["ticker"])!.Trim().ToUpperInvariant();
        var name = Str(b["name"]) ?? ticker;
        var bars = MarketData.FindLoose(ticker)?.Bars.TakeLast(252).ToList() ?? [];
        string technical = "Sin datos técnicos disponibles.", trend = "sin histórico de precios con el que valorar la tendencia";
        var recommendation = "Mantener";
        if (bars.Count >= 2)
        {
            var change = (bars[^1].Close - bars[0].Close) / bars[0].Close * 100m;
            // Unlike the AI service it imitates, the verdict is a fixed rule: a one-year change of
            // +10 % or more gives Comprar, −10 % or less Vender, anything between Mantener.
            recommendation = change >= 10 ? "Comprar" : change <= -10 ? "Vender" : "Mantener";
            technical = $"Precio actual: {MarketData.Text(bars[^1].Close, 2)}. Variación en las últimas {bars.Count} sesiones " +
                        $"({bars[0].Date:dd/MM/yyyy} a {bars[^1].Date:dd/MM/yyyy}): {MarketData.Text(change, 2)} %.";
            trend = $"una variación del {MarketData.Text(change, 2)} % en el último año";
        }
        return new JsonObject
        {
            ["ticker"] = ticker, ["recommendation"] = recommendation, ["technicalSummary"] = technical,
            ["fundamentalSummary"] = $"{name} ({ticker}, {Str(b["market"])}) muestra {trend}.",
            ["news"] = new JsonArray(),
            ["rationale"] = $"Recomendación «{recommendation}» por la tendencia del precio ({trend}); no hay datos suficientes " +
                            "para descartar otros riesgos.",
            ["generatedAtUtc"] = DateTime.UtcNow.ToString("O"),
        };
    }

    private static JsonObject DividendAnalysis(JsonObject b)
    {
        var ticker = Str(b["ticker"])!.Trim().ToUpperInvariant();
        var name = Str(b["name"]) ?? ticker;
        var s = MarketData.FindLoose(ticker);
        List<Dividend> paid = s is null ? [] : MarketData.Dividends(s).OrderByDescending(d => d.ExDate).Take(12).ToList();
        JsonObject? next = null;
        string? pattern = null;
        if (paid.Count > 0 && s!.DividendMonths.Length > 0)
        {
            // The next payment is guessed as the 10th of the next listed month, with the last
            // amount paid. For example, with months 3 and 9 and today 15 March, it gives 10
            // September; on 10 March itself the same date is not later, so it also gives 10
            // September.
            var month = s.DividendMonths.Select(m => new DateTime(DateTime.Today.Year, m, 10)).Concat(
                s.DividendMonths.Select(m => new DateTime(DateTime.Today.Year + 1, m, 10))).First(d => d > DateTime.Today);
            next = new JsonObject { ["date"] = month.ToString("yyyy-MM-dd"), ["amount"] = paid[0].Amount, ["estimated"] = true };
            var months = s.DividendMonths.Select(m => Months[m - 1]).ToList();
            pattern = $"Paga {months.Count} veces al año, en {string.Join(", ", months.SkipLast(1))}" +
                      (months.Count > 1 ? " y " : "") + months[^1];
        }
        return new JsonObject
        {
            ["ticker"] = ticker, ["companyName"] = name, ["hasData"] = paid.Count > 0, ["historyVerified"] = paid.Count > 0,
            ["history"] = new JsonArray(paid.Select(d => (JsonNode)new JsonObject
            {
                ["date"] = d.ExDate.ToString("yyyy-MM-dd"), ["amount"] = d.Amount, ["note"] = $"Pago el {d.PaymentDate:yyyy-MM-dd}",
            }).ToArray()),
            ["nextDividend"] = next, ["paymentPattern"] = pattern, ["consensusEstimate"] = null, ["news"] = new JsonArray(),
            ["summary"] = paid.Count > 0
                ? $"{name} ({ticker}) reparte {MarketData.Text(s!.AnnualDividend ?? 0, 2)} {s.Currency} al año. {pattern}."
                : $"No hay datos de dividendos de {name} ({ticker}).",
            ["generatedAtUtc"] = DateTime.UtcNow.ToString("O"),
        };
    }
}
