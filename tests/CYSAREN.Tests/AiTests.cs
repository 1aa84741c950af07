/*
 * Exercises the AI analyses of assets, dividends and funds, and the fallback from one AI provider
 * to the next. The tests share the singleton key store, the usage quota and the cloud session.
 * Most tests run inside WithCloudAccount, which opens a fresh account and then clears every key,
 * restores the Free plan and signs out. Belonging to the "Services" collection keeps these tests
 * from running in parallel with other tests in that collection that touch the same singletons.
 * Keys are set by position, so each test chooses which providers the code may reach.
 */
using System.Text;
using CYSAREN.Domain.Entities;
using CYSAREN.Services.Accounts;
using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.AiServices;
using CYSAREN.Services.AssetServices;
using CYSAREN.Services.MarketData;
using CYSAREN.Services.Membership;
using Xunit;

namespace CYSAREN.Tests;

// Análisis con IA de activos, dividendos y fondos contra los stand-ins de Gemini/Groq/DeepSeek/Tavily,
// Yahoo, EODHD, Supabase (caché compartida, planes) y la API remota.
[Collection("Services")]
public class AiTests
{
    /// <summary>
    /// The order is the contract for Keys: argument i is stored under KeyNames[i].
    /// </summary>
    private static readonly string[] KeyNames = ["Gemini", "Groq", "DeepSeek", "Tavily", "EOD Historical Data"];

    /// <summary>Claves de IA locales (null = sin clave) en el orden de <see cref="KeyNames"/>.</summary>
    private static void Keys(params string?[] keys)
    {
        // Positions without an argument get null, so Keys() with no arguments clears all five
        // keys. Arguments past the fifth are ignored.
        for (var i = 0; i < KeyNames.Length; i++)
            ProviderKeyService.Instance.SetKey(KeyNames[i], i < keys.Length ? keys[i] : null);
    }

    /// <summary>
    /// Signs up a new cloud account before the test body runs. The finally block undoes keys, plan
    /// and session even when an assertion throws, so the next test starts from no keys and the Free
    /// plan.
    /// </summary>
    private static async Task WithCloudAccount(Func<Task> test)
    {
        try
        {
            await AccountTests.SignUpAsync();
            await test();
        }
        finally
        {
            Keys();
            UsageQuotaService.Instance.CurrentPlan = MembershipPlan.Free;
            await AppAccountServices.Cloud.SignOutAsync();
        }
    }

    [Fact]
    public Task AssetAnalysis_LocalKey_QuotaCheckedAndCounted_SecondCallFromSharedCache() => WithCloudAccount(async () =>
    {
        // Clave de Gemini del nivel gratuito: sin búsqueda de Google, el contexto web sale de Tavily.
        Keys("freetier-gemini", null, null, "tavily-key");
        var quota = UsageQuotaService.Instance;
        var asset = new Asset { Ticker = "AAPL", Name = "Apple Inc.", Market = "NASDAQ", Country = "US", Currency = "USD" };
        var service = new AssetAiAnalysisService();

        // With the plan still below Premium, the quota check rejects the call. The usage count is
        // read only afterwards, so the later +1 check holds whether or not the rejected call was
        // counted.
        await Assert.ThrowsAsync<QuotaExceededException>(() => service.AnalyzeAsync(asset));

        quota.CurrentPlan = MembershipPlan.Premium;
        var used = quota.AssetAnalysesUsed;
        var analysis = await service.AnalyzeAsync(asset);
        // One successful analysis adds exactly one to the local counter.
        Assert.Equal(used + 1, quota.AssetAnalysesUsed);
        Assert.Contains(analysis.Recommendation, new[] { "Comprar", "Mantener", "Vender" });
        Assert.Contains("Apple Inc. (AAPL) cotiza a", analysis.FundamentalSummary);
        Assert.Contains(analysis.News, n => n.Text.Contains("(AAPL) cierra a") && n.Date is not null);
        // The rationale quotes the buy count of the same technical indicators the result returns,
        // such as "(7 Compra".
        Assert.Contains($"({analysis.TechnicalIndicators!.BuyCount} Compra", analysis.Rationale);
        // 58 is the analyst total the market data returns for these tickers; AssetSearchTests
        // expects the same figure for MSFT.
        Assert.Equal(58, analysis.AnalystConsensus!.TotalAnalysts);
        Assert.True(analysis.DividendData!.DividendYield > 0 && analysis.FinancialHighlights!.HasData);
        Assert.Contains("rentabilidad por dividendo", analysis.Rationale);
        Assert.NotEmpty(analysis.PriceSeries);

        // Segunda consulta en menos de 12 h: de la caché compartida, sin IA ni cuota.
        quota.CurrentPlan = MembershipPlan.Free;
        // The plan is back to Free, so only a cache hit can succeed here. A fresh analysis would
        // hit the quota check.
        var cached = await service.AnalyzeAsync(asset);
        // A tuple compares everything at once: same timestamp, rationale and news count, and the
        // counter still at used + 1.
        Assert.Equal((analysis.GeneratedAtUtc, analysis.Rationale, analysis.News.Count, used + 1),
            (cached.GeneratedAtUtc, cached.Rationale, cached.News.Count, quota.AssetAnalysesUsed));

        // Con la cuota que se le pasa (plan de pago en la nube) y sin dividendos de los proveedores:
        // el análisis de dividendos anidado usa esa misma cuota, no la local.
        await AccountTests.WritePaidRowAsync(AppAccountServices.Cloud.Session.UserId, "premium");
        // Builds entitlements from the paid row just written, not from the local service, and
        // refreshes them before use.
        var remote = new RemoteEntitlementService(SupabaseAppConfig.Default, AppAccountServices.Cloud.Session);
        await remote.RefreshAsync();
        quota.CurrentPlan = MembershipPlan.Premium;
        await service.AnalyzeAsync(new Asset { Ticker = "BTC-USD", Name = "Bitcoin USD", Currency = "USD" }, entitlements: remote);
        // The local counter is unchanged, so the analysis and its nested dividend step were
        // charged to the passed entitlements.
        Assert.Equal(used + 1, quota.AssetAnalysesUsed);
    });

    [Fact]
    public Task AssetAnalysis_NoLocalKey_ThroughRemoteApi_WithSession() => WithCloudAccount(async () =>
    {
        // With no local keys, the analysis must go through the remote API using the signed-in
        // session.
        Keys();
        var asset = new Asset { Ticker = "MSFT", Name = "Microsoft Corporation", Market = "NASDAQ" };
        var service = new AssetAiAnalysisService();

        // Plan gratuito: el servidor no da análisis.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AnalyzeAsync(asset));

        // A paid "lite" row is enough for the server to return an analysis.
        await AccountTests.WritePaidRowAsync(AppAccountServices.Cloud.Session.UserId, "lite");
        var analysis = await service.AnalyzeAsync(asset);
        Assert.Equal("MSFT", analysis.Ticker);
        Assert.Contains("Microsoft Corporation (MSFT, NASDAQ)", analysis.FundamentalSummary);
        Assert.NotEqual(default, analysis.GeneratedAtUtc);
    });

    [Fact]
    public Task DividendAnalysis_TavilyContext_EodHdHistory_Cached() => WithCloudAccount(async () =>
    {
        // Gemini and Groq are left empty, so DeepSeek writes the text, Tavily gives web context
        // and EOD Historical Data gives the payment history.
        Keys(null, null, "deepseek-key", "tavily-key", "eod-key");
        UsageQuotaService.Instance.CurrentPlan = MembershipPlan.Premium;
        var asset = new Asset { Ticker = "SAN.MC", Name = "Banco Santander S.A.", Market = "BME", Currency = "EUR" };
        // There must be no cached entry before the first analysis.
        Assert.Null(await AssetAiAnalysisService.TryGetCachedDividendAnalysisAsync("SAN.MC"));

        var analysis = await new AssetAiAnalysisService().AnalyzeDividendsAsync(asset);
        Assert.True(analysis.HasData && analysis.HistoryVerified);
        // Every verified payment in this history is 0.11.
        Assert.All(analysis.History, h => Assert.Equal(0.11m, h.Amount));
        Assert.Contains("mayo, noviembre", analysis.PaymentPattern);
        Assert.Contains(analysis.News, n => n.Contains("paga 0.1100 EUR"));

        // The lookup uses lowercase with surrounding spaces and still finds the entry, so the
        // cache key is normalised.
        var cached = await AssetAiAnalysisService.TryGetCachedDividendAnalysisAsync(" san.mc ");
        Assert.Equal((analysis.GeneratedAtUtc, analysis.History.Count, analysis.Summary),
            (cached!.GeneratedAtUtc, cached.History.Count, cached.Summary));
    });

    [Fact]
    public async Task AiTextClient_FallsBackOnOverload_GeminiGroqDeepSeek()
    {
        // No account is needed here, but the finally block still clears the keys for later tests.
        try
        {
            Keys();
            var ai = new AiTextClient();
            // HasApiKey is static and reflects the shared key store, not this instance.
            Assert.False(AiTextClient.HasApiKey);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ai.GenerateAsync("Hola"));

            // Providers are tried in the order Gemini, Groq, DeepSeek. With the first two
            // overloaded, DeepSeek answers.
            Keys("overloaded-g", "overloaded-q", "deepseek-key");
            Assert.True(AiTextClient.HasApiKey);
            Assert.Equal("Resumen de la consulta: Hola", await ai.GenerateAsync("Hola"));
            Assert.Equal("DeepSeek", ai.LastProviderUsed);

            // Groq now answers before DeepSeek is reached; DeepSeek has no key in this step.
            Keys("overloaded-g", "groq-key");
            await ai.GenerateAsync("Hola");
            Assert.Equal("Groq", ai.LastProviderUsed);

            // Saturado y sin más proveedores: el error llega al usuario.
            Keys("overloaded-g");
            // When the last available provider is overloaded, the exception message carries its
            // status, 503.
            Assert.Contains("(503)", (await Assert.ThrowsAsync<InvalidOperationException>(() => ai.GenerateAsync("Hola"))).Message);

            // A working Gemini key wins, even though Groq is also available.
            Keys("gemini-key", "groq-key");
            await ai.GenerateAsync("Hola");
            Assert.Equal("Gemini", ai.LastProviderUsed);
        }
        finally
        {
            Keys();
        }
    }

    [Fact]
    public Task FundProfile_CnmvLocalAndRemote_Metrics_AiProfileSaved() => WithCloudAccount(async () =>
    {
        var funds = FundProfileService.Instance;
        var token = AppAccountServices.Cloud.Session.AccessToken;
        // A private temporary folder holds the CNMV files; the finally block deletes it.
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The files declare ISO-8859-1, so they are written in Latin-1 to keep "Ñ" readable
            // when parsed.
            var latin1 = Encoding.Latin1;
            File.WriteAllText(Path.Combine(dir, "FONDREGISTRO_20251231_1.xml"), """
                <?xml version="1.0" encoding="ISO-8859-1"?>
                <Registro><FechaDatos>31/12/2025</FechaDatos><Entidad><Denominacion>Fondo Ñandú Bolsa, FI</Denominacion>
                <Tipo>FI</Tipo><NumeroRegistro>4321</NumeroRegistro><ETF>NO</ETF>
                <Gestora><DenominacionGestora>Gestión Ñandú SGIIC</DenominacionGestora><Grupo><DenominacionGrupoGestora>Grupo Ñandú</DenominacionGrupoGestora></Grupo></Gestora>
                <Depositario><DenominacionDepositario>Banco Custodio</DenominacionDepositario></Depositario>
                <Clases><Clase><ISIN>ES0000000042</ISIN><DenominacionClase>Clase A</DenominacionClase></Clase></Clases></Entidad></Registro>
                """, latin1);
            File.WriteAllText(Path.Combine(dir, "LVFO_20251231.XML"), """
                <?xml version="1.0" encoding="ISO-8859-1"?>
                <LISTADO><EMISION_IIC><Isin>ES0000000042</Isin><Nombre>Fondo Ñandú Bolsa</Nombre><Fecha_Inscripcion>01/02/2010</Fecha_Inscripcion><Cfi>EUOIXS</Cfi></EMISION_IIC></LISTADO>
                """, latin1);
            // The local lookup passes a lowercase ISIN; it still matches the uppercase ISIN in
            // both files.
            AssetCatalogService.CnmvDataDirectory = dir;
            var local = await funds.GetCnmvInfoAsync("es0000000042", token);
            // The result merges both files: names, manager and depositary come from the register
            // file, while registration date and CFI come from the listing file. ETF "NO" becomes
            // false.
            Assert.Equal(("Fondo Ñandú Bolsa, FI", "Gestión Ñandú SGIIC", "Grupo Ñandú", "Banco Custodio", "01/02/2010", "EUOIXS", false),
                (local!.FundName, local.ManagingEntity, local.ManagerGroup, local.Depositary, local.RegisteredOn, local.Cfi, local.IsEtf));

            AssetCatalogService.CnmvDataDirectory = null;
            // Without a data folder and without a token, the lookup returns null. With the token,
            // it falls back to the remote source.
            Assert.Null(await funds.GetCnmvInfoAsync("ES0100000001", null));
            var remote = await funds.GetCnmvInfoAsync("ES0100000001", token);
            Assert.Equal(("Ejemplo Renta Variable Global, FI", "Ejemplo Gestión SGIIC, S.A."), (remote!.FundName, remote.ManagingEntity));

            // Metrics are requested by ticker and ISIN, and the history comes from the ticker. A
            // drawdown is never positive.
            var metrics = await funds.GetMetricsAsync("VTSAX", "US9229087286");
            Assert.Equal("VTSAX", metrics!.HistoryTicker);
            Assert.True(metrics.LastNav > 0 && metrics.Volatility1Y > 0 && metrics.MaxDrawdown <= 0 && metrics.Return1Y is not null);

            Keys("gemini-key");
            UsageQuotaService.Instance.CurrentPlan = MembershipPlan.Premium;
            // Nothing is saved before the first AI profile.
            Assert.Null(await funds.GetSavedAiProfileAsync("ES0100000001", "ES0100000001"));
            var profile = await funds.AnalyzeAiProfileAsync("ES0100000001", "ES0100000001", "Ejemplo RV Global",
                new LocalEntitlementService(), token);
            Assert.Equal((true, "Renta variable internacional", 5, "ES0100000001"), (profile.HasData, profile.Category, profile.RiskLevel, profile.Key));
            // The saved profile is found with a lowercase key, and its stored fields match what
            // was generated.
            var saved = await funds.GetSavedAiProfileAsync("ES0100000001", "es0100000001");
            Assert.Equal((profile.Category, profile.OngoingCharges, profile.GeneratedAtUtc), (saved!.Category, saved.OngoingCharges, saved.GeneratedAtUtc));
        }
        finally
        {
            // The folder setting is reset before deletion, so no later lookup points at a removed
            // path.
            AssetCatalogService.CnmvDataDirectory = null;
            Directory.Delete(dir, true);
        }
    });
}
