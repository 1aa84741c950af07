using System.Net.Http.Headers;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.Accounts;
using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.AssetServices;
using CYSAREN.Services.MarketData;
using Xunit;

namespace CYSAREN.Tests;

// Catálogo público de activos (CoinGecko, Alpha Vantage, Nasdaq Trader, EODHD, FMP → stand-in de Supabase),
// proveedores de búsqueda, consenso de equiparaciones nombre→ticker y catálogo de fondos descubiertos.
[Collection("Services")]
public class AssetSearchTests
{
    /// <summary>
    /// These keys are cleared before and after the catalog test so that other tests start with no
    /// provider keys.
    /// </summary>
    private static readonly string[] KeyNames = ["Alpha Vantage", "EOD Historical Data", "Financial Modeling Prep"];

    // Espera (hasta 10 s) a que termine lo que el código lanza en segundo plano.
    private static async Task Until(Func<Task<bool>> done)
    {
        // At most 100 checks 100 ms apart, about 10 s. The final assert turns a timeout into a
        // test failure.
        for (var i = 0; i < 100 && !await done(); i++)
            await Task.Delay(100);
        Assert.True(await done());
    }

    // Cuenta nueva en la nube: devuelve su id y su token (queda con la sesión iniciada).
    private static async Task<(Guid Id, string Token)> SignUpAsync()
    {
        await AccountTests.SignUpAsync();
        return (AppAccountServices.Cloud.CurrentUser!.Id, AppAccountServices.Cloud.Session.AccessToken);
    }

    [Fact]
    public async Task Catalog_RefreshFromEverySource_SearchProfileAndFundamentals()
    {
        var catalog = AssetCatalogService.Instance;
        try
        {
            // Sin claves: solo las fuentes libres (CoinGecko con su ranking, Nasdaq Trader).
            foreach (var name in KeyNames)
                ProviderKeyService.Instance.SetKey(name, null);
            var free = await catalog.RefreshAsync(null);
            Assert.True(free.Success, free.Error);
            // The tuple order is CoinGecko, ranked by market cap, Nasdaq Trader, Alpha Vantage,
            // EODHD.
            Assert.Equal((1, 1, 3, 0, 0), (free.CoinGecko, free.MarketCapRanked, free.NasdaqTrader, free.AlphaVantage, free.EodHd));
            Assert.Contains(free.Warnings, w => w.StartsWith("Alpha Vantage: sin clave"));

            foreach (var name in KeyNames)
                ProviderKeyService.Instance.SetKey(name, "clave-" + name.Length);
            var full = await catalog.RefreshAsync(null);
            Assert.True(full.Success, full.Error);
            Assert.Equal((3, 0, 5, 6), (full.AlphaVantage, full.NasdaqTrader, full.EodHd, full.Uploaded));

            Assert.Contains(await catalog.SearchAsync("apple"), r => r.Ticker == "AAPL" && r.Isin == "US0378331005");
            // Distinct folds repeated rows of the same ticker, so VTSAX must be the only fund
            // matching "vanguard".
            Assert.Equal(["VTSAX"], (await catalog.SearchAsync("vanguard", AssetType.Fund)).Select(r => r.Ticker).Distinct());
            Assert.Empty(await catalog.SearchAsync("apple", AssetType.Fund));
            Assert.Equal("Banco Santander S.A.", (await catalog.TryGetCachedProfileAsync("san"))?.Name);

            // Fundamentales del universo de mercado: FMP primero, caché compartida en Supabase.
            Assert.Equal(3, await catalog.RefreshFundamentalsAsync(null));
            var msft = await catalog.TryGetCachedFundamentalsAsync("msft");
            Assert.Equal("buy", msft?.Consensus?.RecommendationKey);
            Assert.Equal(58, msft!.Consensus!.TotalAnalysts);
            Assert.True(msft.Financials?.MarketCap > 0 && msft.Dividends?.DividendRate == 3.32m);
            // An unknown symbol yields null rather than an exception.
            Assert.Null(await new FinancialModelingPrepProvider().GetFundamentalSnapshotAsync("NOPE"));
        }
        finally
        {
            foreach (var name in KeyNames)
                ProviderKeyService.Instance.SetKey(name, null);
        }
    }

    [Fact]
    public async Task SearchManager_HighestPriorityAvailableProvider()
    {
        var manager = AssetSearchManager.Instance;
        // The second registration adds nothing: Providers lists "Sin conexión" once.
        manager.Register(new OfflineProvider());
        manager.Register(new OfflineProvider());

        // Priority 200 places it ahead of Yahoo Finance, yet the manager skips it because
        // IsAvailableAsync returns false.
        Assert.Equal(["Sin conexión", "Yahoo Finance"], manager.Providers.Select(p => p.Name));
        var provider = await manager.GetAvailableProviderAsync();
        Assert.Equal("Yahoo Finance", provider?.Name);
    }

    private sealed class OfflineProvider : IAssetSearchProvider
    {
        public string Name => "Sin conexión";
        public int Priority => 200;
        public bool IsEnabled => true;
        public Task<bool> IsAvailableAsync() => Task.FromResult(false);
        public Task<List<AssetSearchResult>> SearchAsync(string text) => Task.FromResult(new List<AssetSearchResult>());
    }

    [Fact]
    public async Task Aliases_VotesApprovedByNameOrAdmin_ConflictInReviewQueue()
    {
        var aliases = AliasConsensusService.Instance;
        var serviceKey = Environment.GetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY");
        try
        {
            var (ana, anaToken) = await SignUpAsync();
            var (luis, luisToken) = await SignUpAsync();

            // Ordenador sin clave de servicio: el voto se guarda y queda sin evaluar.
            Environment.SetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY", null);
            // Without the service key the vote is stored but not evaluated. The alias key drops
            // spaces and is uppercased, giving "APPLEINCORPORATED".
            aliases.SubmitInBackground(["Apple Incorporated"], "aapl", "", ana, anaToken, false);
            await Until(() => VoteStoredAsync(anaToken, "APPLEINCORPORATED"));
            // The pause lets the background submission finish before the key is restored, so it
            // cannot pick the key up and evaluate the vote itself.
            await Task.Delay(300);
            Environment.SetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY", serviceKey);

            // El administrador evalúa: el nombre real («Apple Inc.») encaja.
            Assert.Equal(1, await aliases.EvaluatePendingAsync());
            Assert.Equal("AAPL", (await aliases.GetApprovedTickersAsync(["apple incorporated", "otra cosa"]))?["APPLEINCORPORATED"]);

            // Dos usuarios con tickers distintos: conflicto en la cola de revisión hasta que decide el administrador.
            AliasConsensusService.AliasReview? review = null;
            // Each check stores the matching row in review, so the assertions after the wait read
            // that row's candidates.
            async Task<bool> InQueue(string status) =>
                (review = (await aliases.GetReviewQueueAsync()).FirstOrDefault(r => r.AliasKey == "FRUTATECNOLÓGICA"))?.Status == status;
            aliases.SubmitInBackground(["Fruta Tecnológica"], "AAPL", "", ana, anaToken, false);
            await Until(() => InQueue("pending"));
            aliases.SubmitInBackground(["Fruta Tecnológica"], "MSFT", "", luis, luisToken, false);
            // A second user voting a different ticker for the same alias turns the row from
            // pending into conflict.
            await Until(() => InQueue("conflict"));
            Assert.Equal(2, review!.Candidates.Count);
            Assert.Null(await aliases.TryGetApprovedTickerAsync("Fruta Tecnológica"));

            // The administrator's decision approves MSFT and takes the alias out of the review
            // queue.
            await aliases.SetDecisionAsync(review!.AliasKey, review.AliasText, "MSFT", true);
            Assert.Equal("MSFT", await aliases.TryGetApprovedTickerAsync("fruta tecnológica"));
            Assert.DoesNotContain(await aliases.GetReviewQueueAsync(), r => r.AliasKey == review.AliasKey);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY", serviceKey);
            await AppAccountServices.Cloud.SignOutAsync();
        }
    }

    // Lectura directa de los votos propios (la tabla no tiene lectura en el servicio).
    private static async Task<bool> VoteStoredAsync(string token, string aliasKey)
    {
        // The user's own token is used here because the service cannot read this table. The check
        // only looks for "AAPL" in the raw response.
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_alias_votes?alias_key=eq.{aliasKey}&select=ticker");
        request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (await (await http.SendAsync(request)).Content.ReadAsStringAsync()).Contains("AAPL");
    }

    [Fact]
    public async Task Funds_DiscoveryReviewRanking_ApprovedSearch()
    {
        var funds = FundCatalogService.Instance;
        var serviceKey = Environment.GetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY");
        try
        {
            var (_, token) = await SignUpAsync();
            // Un fondo buscado por su ISIN y otro sin histórico; los del universo curado no se registran.
            funds.ReportDiscoveryInBackground(new AssetSearchResult { Ticker = "US9229087286", Name = "Vanguard Total Stock Market Index Fund Admiral", Type = "mutualfund" }, token);
            funds.ReportDiscoveryInBackground(new AssetSearchResult { Ticker = "ZZFDX", Name = "Fondo Sin Datos", Type = "mutualfund" }, token);
            funds.ReportDiscoveryInBackground(new AssetSearchResult { Ticker = "SPY", Name = "SPDR S&P 500 ETF Trust", Type = "ETF" }, token);
            funds.ReportDiscoveryInBackground(new AssetSearchResult { Ticker = "AAPL", Name = "Apple Inc.", Type = "EQUITY" }, token);
            // The wait ends when only the two unlisted funds are queued.
            await Until(async () => (await funds.GetReviewQueueAsync()).Count == 2);

            // Revisión: el ISIN se resuelve a su símbolo de Yahoo y con 1 año de histórico queda aprobado.
            Assert.Equal((1, 0, 1), await funds.RefreshAsync());
            var approved = Assert.Single(await funds.GetApprovedAsync());
            Assert.Equal(("US9229087286", "VTSAX"), (approved.Ticker, approved.HistoryTicker));
            Assert.NotNull(approved.Return1Y);

            // Con una clave que el servidor rechaza, la decisión no se da por grabada.
            Environment.SetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY", "clave-caducada");
            Assert.False(await funds.SetDecisionAsync("ZZFDX", true, "Gestora Ejemplo", "Renta variable"));
            Environment.SetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY", serviceKey);
            Assert.True(await funds.SetDecisionAsync("ZZFDX", true, "Gestora Ejemplo", "Renta variable"));
            Assert.Empty(await funds.GetReviewQueueAsync());
            // The normalizer passed in is applied to the search text.
            Assert.Equal(["ZZFDX"], (await funds.SearchApprovedAsync("sin datos", s => s.ToLowerInvariant())).Select(r => r.Ticker));

            // Ranking de mercado: universo curado (con histórico solo SPY y VTSAX) más el catálogo aprobado.
            var ranking = await funds.BuildMarketRankingAsync(new FundRankingService());
            Assert.Equal((FundUniverse.Popular.Count, 2, 1, 0, true),
                (ranking.CuratedTotal, ranking.CuratedWithHistory, ranking.CatalogTotal, ranking.CatalogWithHistory, ranking.CatalogAvailable));
            var byYear = FundRankingService.Rank(ranking.Rows, FundRankingPeriod.OneYear);
            Assert.Equal(["SPY", "VTSAX"], byYear.Select(r => r.Ticker).Order());
            // Rows are ordered by one-year return, highest first.
            Assert.True(byYear[0].Return1Y >= byYear[1].Return1Y);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY", serviceKey);
            await AppAccountServices.Cloud.SignOutAsync();
        }
    }
}
