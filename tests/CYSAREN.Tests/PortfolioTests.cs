/*
 * Exercises the portfolio side of the application against real persistence: the manager and
 * repository for portfolios, the asset and broker stores with their local files and cloud copies,
 * corporate actions, stored and reconstructed history, import column mappings and the
 * self-checking diagnostic portfolio. Several tests use shared singleton instances and a signed-in
 * cloud session, and each test that signs in signs out again in a finally block. File locations
 * and account creation come from helpers in the account tests. Expected figures come from small
 * transaction sets whose arithmetic is traced beside the assertions.
 */
using System.Text.Json;
using CYSAREN.Core.Engines;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.Accounts;
using CYSAREN.Services.AssetServices;
using CYSAREN.Services.BrokerServices;
using CYSAREN.Services.Diagnostics;
using CYSAREN.Services.ImportServices;
using CYSAREN.Services.PortfolioServices;
using CYSAREN.Services.Settings;
using Xunit;

namespace CYSAREN.Tests;

// Carteras y su persistencia (local y stand-in de Supabase), activos, brókers, operaciones corporativas,
// histórico local, perfiles de importación y la cartera de diagnóstico.
[Collection("Services")]
public class PortfolioTests
{
    /// <summary>
    /// A fresh user id means no saved data or marker file from an earlier run can affect the
    /// result.
    /// </summary>
    [Fact]
    public void AssetsAndBrokers_CloudSaveRejected_NotReportedAsSaved_MigrationRetried()
    {
        // Un token que el servidor rechaza: el guardado en la nube no se da por hecho…
        var userId = Guid.NewGuid();
        Assert.False(new AssetPersistence().Save([new Asset { Ticker = "SAN.MC" }], userId, "caducado"));
        Assert.False(new BrokerPersistence().Save([new Broker { Name = "Degiro" }], userId, "caducado"));

        // …y la migración de activos a verificados no queda marcada como hecha: se repite en la próxima carga.
        Assert.True(new AssetPersistence().Load(userId, "caducado").Single().DataVerified);
        Assert.False(File.Exists(AccountTests.AppFile(Environment.SpecialFolder.LocalApplicationData, $"assets_verified_migration_{userId}.done")));
    }

    /// <summary>
    /// Builds a buy with no broker or fees, so its cost is just quantity times price: 10 at 4 costs
    /// 40.
    /// </summary>
    private static Transaction Buy(Asset asset, DateTime date, decimal quantity, decimal price) =>
        new() { Asset = asset, Type = TransactionType.Buy, Date = date, Quantity = quantity, Price = price };

    [Fact]
    public async Task Portfolios_CreateSelectRemoveSave_ReloadLocalAndCloud_ConflictAndOwnerMigration()
    {
        // The manager is a shared instance, so the test counts saves through its events instead of
        // reading state that earlier tests may have left behind.
        var manager = PortfolioManager.Instance;
        var results = new List<PortfolioSaveStatus>();
        var started = 0;
        manager.SaveStarted += () => started++;
        manager.SaveCompleted += r => results.Add(r.Status);

        var first = manager.CreatePortfolio("Ahorro " + Guid.NewGuid());
        var second = manager.CreatePortfolio("Jubilación " + Guid.NewGuid());
        var asset = new Asset { Ticker = "SAN.MC", Name = "Banco Santander", Currency = "EUR" };
        first.CurrentPortfolio.Transactions.Add(Buy(asset, new DateTime(2024, 1, 10), 10, 4m));
        first.CurrentPortfolio.Transactions.Add(new Transaction { Asset = asset, Type = TransactionType.Sell, Date = new DateTime(2024, 3, 1), Quantity = 4, Price = 5m });
        // The split doubles the 6 shares still held (10 bought minus 4 sold), giving the 12
        // asserted after the reload.
        new CorporateActionPortfolioService().ApplySplit(first.CurrentPortfolio, asset, new DateTime(2024, 6, 3), 2m);
        var scratch = manager.CreatePortfolio("Borrar");
        manager.RemovePortfolio(scratch);
        manager.SetActivePortfolio(second);
        manager.SaveAll();

        Assert.Same(second, manager.ActivePortfolio);
        Assert.DoesNotContain(scratch, manager.Portfolios);
        Assert.Equal(8, started); // 4 altas/bajas de cartera + 2 movimientos y el split añadidos (Changed) + SaveAll
        Assert.All(results, s => Assert.Equal(PortfolioSaveStatus.Saved, s));

        // Otra carga desde el fichero: mismas carteras y transacciones; el activo sigue siendo uno solo.
        var reloaded = PortfolioRepository.Instance.Load(PortfolioManager.CurrentUserId(), null, new PortfolioSyncState());
        var copy = reloaded.Single(p => p.Name == first.CurrentPortfolio.Name);
        Assert.Contains(reloaded, p => p.Name == second.CurrentPortfolio.Name);
        Assert.DoesNotContain(reloaded, p => p.Name == "Borrar");
        Assert.Equal(new[] { TransactionType.Buy, TransactionType.Sell }, copy.Transactions.Select(t => t.Type));
        // The reload must rebuild one shared asset instance for both transactions and the
        // corporate action, not one copy per reference.
        Assert.Same(copy.Transactions[0].Asset, copy.Transactions[1].Asset);
        Assert.Same(copy.Transactions[0].Asset, copy.CorporateActions[0].Asset);
        Assert.Equal(12m, copy.Positions.Single().Quantity);
        Assert.Equal(PortfolioManager.CurrentUserId(), copy.Owners.Single().UserId);
        Assert.Single(copy.History);

        // Con sesión: los dueños locales pasan a la cuenta en la nube y la copia se escribe en portfolios_data.
        var coOwner = UserService.Instance.CreateUser("Luis Gil", "87654321X");
        // The co-owner is added locally before sign-up, so migration has a second local user id to
        // carry over.
        second.CurrentPortfolio.Owners.Add(new PortfolioOwnership { UserId = coOwner.Id, OwnershipPercentage = 50m, Role = OwnershipRole.Owner });
        await AccountTests.SignUpAsync();
        try
        {
            var cloudId = AppAccountServices.Cloud.CurrentUser!.Id;
            // At least three ownerships move: the owner of each of the two portfolios plus the
            // added co-owner, who ends up as a cloud user that is then found by name.
            Assert.True(await manager.MigrateLocalOwnersToCloudAsync() >= 3);
            Assert.Equal(PortfolioSaveStatus.Saved, manager.LastSaveResult!.Status);
            Assert.Equal(cloudId, first.CurrentPortfolio.Owners.Single().UserId);
            var cloudCoOwner = AppAccountServices.Cloud.Users.Single(u => u.Name == "Luis Gil");
            Assert.Contains(second.CurrentPortfolio.Owners, o => o.UserId == cloudCoOwner.Id);

            // With the local copy deleted, Load has to read from the server, and the fresh sync
            // state records this in LoadedFromServer.
            File.Delete(AccountTests.AppFile(Environment.SpecialFolder.MyDocuments, $"portfolios_{cloudId}.json"));
            var otherDevice = new PortfolioSyncState();
            var fromCloud = PortfolioRepository.Instance.Load(cloudId, PortfolioManager.CurrentAccessToken(), otherDevice);
            Assert.True(otherDevice.LoadedFromServer);
            Assert.Equal(2, fromCloud.Single(p => p.Name == first.CurrentPortfolio.Name).Transactions.Count);

            // Otro equipo guarda una versión más nueva: la de aquí no la pisa.
            fromCloud.RemoveAt(0);
            // A separate sync state plays the part of another device, which saves a newer version
            // with one portfolio fewer.
            Assert.Equal(PortfolioSaveStatus.Saved, PortfolioRepository.Instance.Save(fromCloud, cloudId, PortfolioManager.CurrentAccessToken(), otherDevice).Status);
            manager.SaveAll();
            // The manager's own sync state still refers to the older version, so its save is
            // reported as a conflict and the server keeps the other device's list, as the count
            // check confirms.
            Assert.Equal(PortfolioSaveStatus.Conflict, manager.LastSaveResult!.Status);
            Assert.Equal(fromCloud.Count, PortfolioRepository.Instance.Load(cloudId, PortfolioManager.CurrentAccessToken(), new PortfolioSyncState()).Count);

            // Sesión caducada sin refresh token válido.
            var session = PortfolioManager.CurrentSession()!;
            // An access token the server rejects, together with an empty refresh token, leaves no
            // way to renew the session.
            session.AccessToken = "caducado";
            session.RefreshToken = "";
            manager.SaveAll();
            Assert.Equal(PortfolioSaveStatus.SessionExpired, manager.LastSaveResult!.Status);
        }
        finally
        {
            // Signing out and then reloading puts the shared manager back on local data, so later
            // tests in the collection don't see the cloud account.
            await AppAccountServices.Cloud.SignOutAsync();
            manager.LoadAll();
        }
    }

    [Fact]
    public async Task Assets_AddUpdateFindRemoveBatch_SavedLocallyAndInCloud_PlaceholderResolved()
    {
        var userId = Guid.NewGuid();
        // The store belongs to a brand-new account and is given no access token.
        var repository = AssetRepository.ForAccount(userId, null);
        var santander = new Asset { Ticker = "SAN.MC", Name = "Santander", Currency = "EUR", DataVerified = true };
        Assert.True(repository.Add(santander));
        // Ticker matching ignores case, so the lowercase duplicate is rejected, and Find below
        // also locates a ticker given in lowercase.
        Assert.False(repository.Add(new Asset { Ticker = "san.mc" }));
        // Update is matched by Id and replaces the name and price of the stored asset, as the
        // reload below shows.
        repository.Update(new Asset { Id = santander.Id, Ticker = "SAN.MC", Name = "Banco Santander", Currency = "EUR", LastPrice = 4.2m, DataVerified = true });
        var placeholder = new Asset { Ticker = "SANTANDER", Name = "Santander (importado)" };
        // Adds made inside the batch scope still reach the saved file: the reload lists the
        // placeholder, but not the asset removed afterwards.
        using (repository.BeginBatch())
        {
            repository.Add(placeholder);
            repository.Add(new Asset { Ticker = "ITX.MC", Name = "Inditex" });
        }
        repository.Remove(repository.Find("itx.mc")!);

        var saved = new AssetPersistence().Load(userId, null);
        Assert.Equal(new[] { "SAN.MC", "SANTANDER" }, saved.Select(a => a.Ticker));
        Assert.Equal(("Banco Santander", 4.2m), (saved[0].Name, saved[0].LastPrice));

        // El marcador provisional se funde con el activo verificado y las transacciones pasan a él.
        var portfolio = new Portfolio();
        portfolio.Transactions.Add(Buy(placeholder, new DateTime(2024, 1, 2), 10, 4m));
        portfolio.Transactions.Add(Buy(placeholder, new DateTime(2024, 2, 2), 5, 5m));
        Assert.True(AssetResolutionService.ShouldResolve(placeholder, "SAN.MC"));
        var result = AssetResolutionService.Resolve(repository, placeholder,
            new Asset { Ticker = "SAN.MC", Name = "Banco Santander", Isin = "ES0113900J37", Currency = "EUR", DataVerified = true }, [portfolio]);
        // The asset already in the store is kept as canonical rather than the candidate object,
        // and both placeholder transactions are repointed to it: 10 + 5 = 15 shares in one
        // position.
        Assert.Same(santander, result.Canonical);
        Assert.Equal((2, true), (result.UpdatedReferences, result.Merged));
        Assert.All(portfolio.Transactions, t => Assert.Same(santander, t.Asset));
        Assert.Equal(15m, portfolio.Positions.Single().Quantity);
        // The placeholder's ticker survives only as an alias, and the placeholder is gone from the
        // saved store.
        Assert.Contains("SANTANDER", santander.Aliases!);
        Assert.Equal(new[] { "SAN.MC" }, new AssetPersistence().Load(userId, null).Select(a => a.Ticker));

        // Con sesión, la copia de assets_data se lee aunque falte el fichero local.
        await AccountTests.SignUpAsync();
        try
        {
            var cloudId = AppAccountServices.Cloud.CurrentUser!.Id;
            var token = AppAccountServices.Cloud.Session.AccessToken;
            AssetRepository.ForAccount(cloudId, token).Add(new Asset { Ticker = "AAPL", Name = "Apple", Currency = "USD" });
            File.Delete(AccountTests.AppFile(Environment.SpecialFolder.LocalApplicationData, $"assets_{cloudId}.json"));
            Assert.Equal("AAPL", new AssetPersistence().Load(cloudId, token).Single().Ticker);
        }
        finally
        {
            await AppAccountServices.Cloud.SignOutAsync();
        }
    }

    [Fact]
    public void Brokers_AddUpdateRemoveFindDefault_SavedAndReloaded_NamesNormalized()
    {
        var userId = Guid.NewGuid();
        var brokers = BrokerManager.ForAccount(userId, null);
        var changes = 0;
        brokers.BrokersChanged += () => changes++;

        // The first broker is inactive, so GetDefaultBroker returns the second even though it was
        // added later.
        Assert.True(brokers.Add(new Broker { Name = "MyInvestor", Active = false }));
        Assert.True(brokers.Add(new Broker { Name = "Degiro" }));
        // Names compare without regard to case, so this add fails, and the count of 4 below shows
        // that it raises no change event.
        Assert.False(brokers.Add(new Broker { Name = "DEGIRO" }));
        Assert.Equal("Degiro", brokers.GetDefaultBroker()!.Name);
        // Update is matched by Id and may change the casing of the name, and the saved record
        // keeps that new casing.
        brokers.Update(new Broker { Id = brokers.Find("degiro")!.Id, Name = "DEGIRO", BuyCommission = 2m });
        brokers.Remove(brokers.Find("MyInvestor")!);

        // 4 = two successful adds, one update and one remove.
        Assert.Equal(4, changes);
        var saved = new BrokerPersistence().Load(userId, null).Single();
        Assert.Equal(("DEGIRO", 2m), (saved.Name, saved.BuyCommission));

        var portfolio = new Portfolio();
        // The spellings differ in case, in leading space and in a hyphen, and all of them fold to
        // one canonical name. NormalizeTransactions returns true because at least one transaction
        // was changed.
        foreach (var name in new[] { "Trade Republic", "TRADE REPUBLIC", " trade-republic", "Trade Republic" })
            portfolio.Transactions.Add(new Transaction { Broker = name });
        Assert.True(BrokerNameNormalizer.NormalizeTransactions([portfolio]));
        Assert.All(portfolio.Transactions, t => Assert.Equal("Trade Republic", t.Broker));
        Assert.Equal("Trade Republic", BrokerNameNormalizer.Canonicalize("TRADE republic", ["Trade Republic", "Degiro"]));
    }

    [Fact]
    public void CorporateActions_SplitReverseMergerSpinOffReturnOfCapital_RebuildPositions()
    {
        var service = new CorporateActionPortfolioService();
        var asset = new Asset { Ticker = "IBE.MC", Currency = "EUR" };
        var portfolio = new Portfolio();
        // 101 shares at 10 cost 1010. The odd count lets the merger below leave a fractional
        // share.
        portfolio.Transactions.Add(Buy(asset, new DateTime(2024, 1, 2), 101, 10m));
        (decimal Quantity, decimal Cost) Position() => (portfolio.Positions.Single().Quantity, Math.Round(portfolio.Positions.Single().TotalCost, 2));

        // Ratio 2 doubles the shares to 202 and leaves the cost unchanged.
        service.ApplySplit(portfolio, asset, new DateTime(2024, 2, 1), 2m);
        Assert.Equal((202m, 1010m), Position());
        service.ApplyReverseSplit(portfolio, asset, new DateTime(2024, 3, 1), 0.5m);
        Assert.Equal((101m, 1010m), Position());
        // 101 × 1.5 = 151.5. 151 whole shares remain, and the half share is paid in cash at the
        // settlement price: 0.5 × 12 = 6. Cost stays at 1010.
        service.ApplyMerger(portfolio, asset, new DateTime(2024, 4, 1), 1.5m, settlementPrice: 12m);
        Assert.Equal((151m, 1010m), Position());
        Assert.Equal(6m, portfolio.CorporateActions[2].CashSettlement);
        // The spin-off of 200 and the return of capital of 100 bring cost from 1010 to 710 while
        // quantity stays at 151, and the snapshot on the return date carries the same cost.
        service.ApplySpinOff(portfolio, asset, new DateTime(2024, 5, 1), 200m);
        service.ApplyReturnOfCapital(portfolio, asset, new DateTime(2024, 6, 3), 100m);
        Assert.Equal((151m, 710m), Position());
        Assert.Equal(710m, Math.Round(portfolio.History.Single(s => s.Date == new DateTime(2024, 6, 3)).TotalCost, 2));
        Assert.Equal(5, portfolio.CorporateActions.Count);
    }

    [Fact]
    public async Task History_StoredSnapshots_SameDayReplacedAndReadByRange()
    {
        var history = new HistoricalDataService(new Portfolio());
        history.StoreSnapshot(new PortfolioSnapshot { Date = new DateTime(2024, 1, 1), MarketValue = 100m });
        // Both snapshots fall on 3 January, and the later one (120) replaces the earlier one
        // (110), because storage keeps one snapshot per day whatever the time.
        history.StoreSnapshots([
            new PortfolioSnapshot { Date = new DateTime(2024, 1, 3), MarketValue = 110m },
            new PortfolioSnapshot { Date = new DateTime(2024, 1, 3, 18, 0, 0), MarketValue = 120m },
            new PortfolioSnapshot { Date = new DateTime(2024, 1, 5), MarketValue = 130m }]);

        // The range starts on 2 January, so the 1 January snapshot is left out, and 5 January is
        // included. With allowOnlineData false, only stored snapshots are read.
        var stored = await history.GetHistoryAsync(new DateTime(2024, 1, 2), new DateTime(2024, 1, 5), allowOnlineData: false);
        Assert.Equal(new[] { 120m, 130m }, stored.Select(s => s.MarketValue));
    }

    [Fact]
    public async Task History_Reconstructed_SaleAfterSplit_UnpricedHoldingsValued()
    {
        var san = new Asset { Ticker = "SAN.MC", Name = "Banco Santander", Currency = "EUR" };
        // One asset has no ticker and the other has none that is quoted, so reconstruction has no
        // prices for them and values them at cost.
        var fund = new Asset { Name = "Fondo sin ticker", Currency = "EUR" };
        var unlisted = new Asset { Ticker = "NOCOTIZA", Currency = "EUR" };
        var portfolio = new Portfolio();
        portfolio.Transactions.Add(Buy(san, new DateTime(2025, 1, 6), 100, 4m));
        portfolio.Transactions.Add(Buy(fund, new DateTime(2025, 1, 6), 10, 50m));
        portfolio.Transactions.Add(Buy(unlisted, new DateTime(2025, 1, 6), 5, 20m));
        new CorporateActionPortfolioService().ApplySplit(portfolio, san, new DateTime(2025, 2, 3), 2m);
        portfolio.Transactions.Add(new Transaction { Asset = san, Type = TransactionType.Sell, Date = new DateTime(2025, 3, 3), Quantity = 100, Price = 3m });

        // Tras el split se venden 100 de 200 títulos: queda la mitad del coste; lo que no cotiza vale su coste.
        await new PortfolioHistoricalReconstructionService().ReconstructAsync(portfolio, new DateTime(2025, 3, 3), new DateTime(2025, 3, 31));
        // Costs are 400 for the split holding, 500 for the fund and 100 for the unquoted asset.
        // After the split, 200 shares cost 2 each, and selling 100 leaves 200 of cost. That gives
        // a total cost of 200 + 500 + 100 = 800 and a market value of 100 shares at the close plus
        // 600 at cost.
        var last = portfolio.History.Where(s => s.Date >= new DateTime(2025, 3, 3)).MaxBy(s => s.Date)!;
        var close = portfolio.GetAssetPriceHistory(san.Id).Single(p => p.Date == last.Date).Close;
        Assert.Equal((800m, 100m * close + 600m), (last.TotalCost, last.MarketValue));

        // La foto de hoy: la venta tras el split realiza 300 - 200.
        new PortfolioEngine().Rebuild(portfolio);
        await new PortfolioHistoryService().UpdateTodayAsync(portfolio);
        // Sale proceeds of 100 × 3 minus the split-adjusted cost of 100 × 2 give 100.
        Assert.Equal(100m, portfolio.History.Single(s => s.Date == DateTime.Today).RealizedProfit);
    }

    [Fact]
    public void ImportMappings_AddOrUpdateRemove_Persisted()
    {
        // Un fichero truncado (guardado interrumpido) se carga como vacío.
        var file = AccountTests.AppFile(Environment.SpecialFolder.MyDocuments, "import-mappings.json");
        // Creating the folder first lets the broken file be written even when the profile has no
        // folder yet.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "[{\"Id\":");
        var repository = ImportMappingRepository.Instance;
        Assert.Empty(repository.Mappings);
        var mapping = new ImportColumnMapping { ColumnMap = { ["Fecha"] = ImportField.Date, ["Títulos"] = ImportField.Quantity } };
        repository.AddOrUpdate(mapping);
        // This mapping has the same Id, so it replaces the first one instead of adding another:
        // only one entry with that Id remains, and it holds the new fields.
        repository.AddOrUpdate(new ImportColumnMapping { Id = mapping.Id, ColumnMap = mapping.ColumnMap, DateFormat = "yyyy-MM-dd", DecimalSeparator = "." });
        var other = new ImportColumnMapping();
        repository.AddOrUpdate(other);

        // The JSON file is read directly to check what was written, not just the in-memory list.
        var saved = JsonSerializer.Deserialize<List<ImportColumnMapping>>(File.ReadAllText(file))!.Single(m => m.Id == mapping.Id);
        Assert.Equal(("yyyy-MM-dd", ".", ImportField.Quantity), (saved.DateFormat, saved.DecimalSeparator, saved.ColumnMap["Títulos"]));
        Assert.Single(repository.Mappings, m => m.Id == mapping.Id);

        // Remove by Id rewrites the file without that mapping and keeps the other one.
        repository.Remove(mapping.Id);
        var ids = JsonSerializer.Deserialize<List<ImportColumnMapping>>(File.ReadAllText(file))!.Select(m => m.Id).ToList();
        Assert.DoesNotContain(mapping.Id, ids);
        Assert.Contains(other.Id, ids);
    }

    [Fact]
    public void DiagnosticPortfolio_PassesItsOwnVerification()
    {
        var portfolio = CrashTestPortfolio.Create();
        var log = new List<string>();
        // The sink is static, so it is reset in finally to stop later output from landing in this
        // test's list.
        CrashTestVerification.OutputSink = log.Add;
        try
        {
            CrashTestVerification.Run(portfolio);
        }
        finally
        {
            CrashTestVerification.OutputSink = null;
        }

        Assert.Contains("CRASH TEST SUPERADO", log);
        Assert.Contains(portfolio.Transactions, t => t.Type == TransactionType.Expenses && t.OtherFees > 0);
        var rights = portfolio.CorporateActions.Where(a => a.Type == CorporateActionType.SubscriptionRights).ToList();
        // Each tuple holds the assigned, exercised, sold and expired rights of one
        // subscription-rights action, in the order they appear in CorporateActions.
        Assert.Equal(new[] { (200m, 200m, 0m, 0m), (75m, 0m, 75m, 0m), (500m, 0m, 0m, 500m) },
            rights.Select(a => (a.RightsAssigned, a.RightsExercised, a.RightsSold, a.RightsExpired)));
        Assert.Equal(31.5m, rights[1].NetRightsSale);
    }
}
