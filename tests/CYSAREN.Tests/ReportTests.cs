/*
 * Checks reporting and Spanish tax calculations. PDF reports are generated to a temporary file and
 * their extracted words are searched for expected text. The fiscal helpers (Modelo 720 foreign
 * holdings, the gains and income summary, Modelo 100 lines and loss carryover) are called directly
 * with small hand-built transaction sets. Expected figures follow from the given prices and
 * quantities and are traced beside the assertions.
 */
using CYSAREN.Core.Analytics;
using CYSAREN.Core.Factory;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.BrokerServices;
using CYSAREN.Services.ReportServices;
using CYSAREN.Services.Settings;
using UglyToad.PdfPig;
using Xunit;

namespace CYSAREN.Tests;

/// <summary>
/// Tests in one xUnit collection don't run in parallel, which matters here because one test
/// registers brokers on the shared broker manager.
/// </summary>
[Collection("Services")]
public class ReportTests
{
    /// <summary>
    /// The reports use LastPrice for the current value, so 600 held shares × 120 give the 72,000
    /// holding figure.
    /// </summary>
    private static readonly Asset Acme = new() { Ticker = "ACME", Name = "Acme Corp", Type = AssetType.Stock, Currency = "EUR", LastPrice = 120m };
    private static readonly Asset World = new() { Ticker = "WRLD", Name = "World ETF", Type = AssetType.ETF, Currency = "EUR", LastPrice = 60m };

    /// <summary>
    /// Dates are parsed from ISO strings, and every transaction goes to the same default broker
    /// unless one is given. The Modelo 720 test treats that default broker as foreign.
    /// </summary>
    private static Transaction Tx(Asset a, TransactionType type, string date, decimal qty, decimal price, string broker = "IBKR") =>
        new() { Asset = a, Type = type, Date = DateTime.Parse(date), Quantity = qty, Price = price, Broker = broker };

    // Cartera: 1000 ACME en IBKR (vende 400 con 12.000 € de ganancia), 100 WRLD en un broker español y un dividendo.
    private static Portfolio SamplePortfolio()
    {
        var p = new Portfolio { Name = "Cartera Test" };
        p.Transactions.Add(Tx(Acme, TransactionType.Buy, "2023-01-10", 1000, 100));
        p.Transactions.Add(Tx(Acme, TransactionType.Sell, "2023-06-01", 400, 130));
        p.Transactions.Add(Tx(World, TransactionType.Buy, "2023-02-01", 100, 50, "Bankinter"));
        p.Transactions.Add(new Transaction { Asset = Acme, Type = TransactionType.Dividend, Date = new DateTime(2023, 7, 3), GrossDividend = 20m, WithholdingTaxOrigin = 3m, WithholdingTax = 3.23m });
        // Positions must be rebuilt before the report reads p.Positions.
        CoreFactory.PortfolioEngine.Rebuild(p);
        return p;
    }

    private static string GenerateText(Portfolio p, int? year = null, IReadOnlyList<PortfolioPosition>? yearEnd = null,
        decimal fraction = 1m, string? owner = null, IReadOnlyList<User>? users = null, AppLanguage? language = null)
    {
        var filter = PerformanceFilter.All();
        // A unique temp name keeps runs from clashing, and the file is deleted once its text has
        // been read.
        var path = Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid():N}.pdf");
        new PortfolioReportService().Generate(p, PerformanceEngine.Calculate(p, filter), p.Positions,
            PerformanceEngine.GetFilteredTransactions(p, filter), "Todo", path, year, yearEnd, fraction, owner,
            users ?? new List<User>(), language: language);
        using var pdf = PdfDocument.Open(path);
        // Words are joined with single spaces, so multiword assertions depend on the words coming
        // out in that order.
        var text = string.Join(" ", pdf.GetPages().SelectMany(pg => pg.GetWords()).Select(w => w.Text));
        File.Delete(path);
        return text;
    }

    [Fact]
    public void WealthReport_HoldsSummarySalesDividendsAndHoldings()
    {
        var text = GenerateText(SamplePortfolio(), language: AppLanguage.Spanish);

        Assert.Contains("Resumen de la cartera", text);
        // 12,000 = 400 × (130 − 100), and the net dividend 13.77 = 20 − 3 − 3.23.
        Assert.Contains($"{12000m:N2} €", text);                 // resultado de la venta
        Assert.Contains($"{13.77m:N2} €", text);                  // dividendo neto
        Assert.Contains("World ETF", text);
        Assert.Contains($"{600m * 120m:N2} €", text);             // 600 ACME a 120
        Assert.Contains($"Patrimonio a {DateTime.Now:dd/MM/yyyy}", text);
    }

    [Fact]
    public void FiscalReport_Modelo720FullValueForCoOwner_InEnglish()
    {
        // Registered on the shared manager, these country entries decide which broker counts as
        // foreign in the report.
        BrokerManager.Instance.Add(new Broker { Name = "IBKR", Country = "Irlanda" });
        BrokerManager.Instance.Add(new Broker { Name = "Bankinter", Country = "España" });
        var p = SamplePortfolio();
        var ana = new User { Name = "Ana", TaxId = "12345678Z" };
        var luis = new User { Name = "Luis", TaxId = "87654321X" };
        p.Owners.Add(new PortfolioOwnership { UserId = ana.Id, OwnershipPercentage = 50m, Role = OwnershipRole.Owner });
        p.Owners.Add(new PortfolioOwnership { UserId = luis.Id, OwnershipPercentage = 50m, Role = OwnershipRole.Owner });
        var yearEnd = new List<PortfolioPosition>
        {
            new() { Asset = Acme, Quantity = 600, CurrentPrice = 110m },
            new() { Asset = World, Quantity = 100, CurrentPrice = 55m }
        };

        // The report is for 2023 with fraction 0.5 for one named owner, so only that owner's tax
        // id appears and the English labels replace the Spanish ones.
        var text = GenerateText(p, 2023, yearEnd, 0.5m, "Ana", new[] { ana, luis }, AppLanguage.English);

        Assert.Contains("12345678Z", text);
        Assert.DoesNotContain("87654321X", text);
        Assert.Contains($"{6000m:N2} €", text);                   // ganancia al 50 %
        Assert.Contains("Net worth at 31/12/2023", text);
        Assert.Contains($"€{66000m:N2}", text);                    // 600 × 110: el valor completo, no el 50 %
        Assert.Contains("Exceeds €50,000", text);
        Assert.DoesNotContain("Resumen fiscal", text);
    }

    [Fact]
    public void BuildDefaultFileName_SanitizesAndDates()
    {
        var today = DateTime.Now.ToString("yyyyMMdd");
        // Given a year, the name gets the fiscal prefix and the filter label is not used. Without
        // a year, the label goes in with its slash turned into an underscore. Spaces are removed
        // from the portfolio name in both cases.
        Assert.Equal($"InformeFiscal_MiCartera_2023_{today}.pdf", PortfolioReportService.BuildDefaultFileName("Mi Cartera", "x", 2023));
        Assert.Equal($"MiCartera_2023_Acciones_{today}.pdf", PortfolioReportService.BuildDefaultFileName("Mi Cartera", "2023/Acciones"));
    }

    [Fact]
    public void Modelo720_OpenQuantityPerForeignBrokerAtCutoff()
    {
        var brokers = new Dictionary<string, Broker>
        {
            ["IBKR"] = new() { Name = "IBKR", Country = "Irlanda" },
            ["Bankinter"] = new() { Name = "Bankinter", Country = "España" },
            ["Misterio"] = new() { Name = "Misterio" }
        };
        var txs = new[]
        {
            Tx(Acme, TransactionType.Buy, "2023-01-10", 1000, 100),
            Tx(Acme, TransactionType.Buy, "2023-01-11", 50, 100, "Bankinter"),
            Tx(Acme, TransactionType.Sell, "2023-06-01", 400, 130),
            Tx(Acme, TransactionType.Buy, "2024-01-05", 30, 100),
            Tx(World, TransactionType.Buy, "2023-02-01", 100, 50, "Misterio")
        };
        var manual = new[]
        {
            new ForeignAssetManualEntry { Category = ForeignAssetCategory.Account, ValueEur = 40_000m },
            new ForeignAssetManualEntry { Category = ForeignAssetCategory.RealEstate, ValueEur = 200_000m }
        };
        var yearEnd = new List<PortfolioPosition> { new() { Asset = Acme, Quantity = 650, CurrentPrice = 110m }, new() { Asset = World, Quantity = 100, CurrentPrice = 55m } };

        // Only the foreign broker's position counts: 1000 − 400 = 600 shares at the cutoff, at 110
        // that is 66,000. The 2024 buy falls after the cutoff, the domestic broker is excluded,
        // and the broker with no country is listed as unknown instead. The manual entries fill
        // categories 1 and 3.
        var r = Modelo720Calculator.BuildReport(txs, yearEnd, new DateTime(2023, 12, 31), manual, n => brokers.GetValueOrDefault(n));

        var pos = Assert.Single(r.Positions);
        Assert.Equal(("IBKR", 600m, 66_000m), (pos.BrokerName, pos.Quantity, pos.MarketValue));
        Assert.Equal(new[] { "Misterio" }, r.BrokersWithUnknownCountry);
        Assert.True(r.TotalValue > Modelo720Calculator.DeclarationThreshold);
        Assert.Equal((40_000m, 200_000m), (r.TotalCategory1, r.TotalCategory3));
    }

    [Fact]
    public void FiscalSummary_AndModelo100Lines()
    {
        var loser = new Asset { Ticker = "LOSS", Type = AssetType.Stock };
        var txs = new List<Transaction>
        {
            Tx(Acme, TransactionType.Buy, "2023-01-02", 10, 100), Tx(Acme, TransactionType.Sell, "2023-05-02", 10, 120),
            Tx(loser, TransactionType.Buy, "2023-01-02", 10, 50), Tx(loser, TransactionType.Sell, "2023-03-01", 5, 40),
            Tx(loser, TransactionType.Buy, "2023-03-20", 5, 41), Tx(loser, TransactionType.Sell, "2023-09-01", 5, 30)
        };
        // Against the lot of 10 at 50, the two sales lose 50 and 100. The rebuy on 20 March falls
        // within two months of the 1 March sale, so that first loss becomes disallowed.
        var matches = TaxLotMatcher.Match(txs);
        TaxLotMatcher.ApplyTwoMonthRule(matches, txs);
        var dividend = new Transaction { Asset = Acme, Type = TransactionType.Dividend, GrossDividend = 100m, WithholdingTaxOrigin = 15m, WithholdingTax = 19m };
        var interest = new Transaction { Asset = Acme, Type = TransactionType.Interest, Quantity = 1, Price = 30m };
        var rights = new CorporateAction { Asset = Acme, RightsAssigned = 10, RightsSold = 10, RightsSaleAmount = 12m, RightsCommission = 2m };
        var capitalReturn = new CorporateAction { Asset = Acme, Type = CorporateActionType.ReturnOfCapital, Date = new DateTime(2023, 3, 1), CapitalReturnAmount = 1500m, CostBasisReduction = 1500m };

        var excess = FiscalSummaryCalculator.CapitalReturnExcessForYear(txs, new[] { capitalReturn }, 2023);
        // Fraction 0.5 halves every amount. The gain of 200 gives 100, and the rights sale of 12 −
        // 2 gives 5, which together make the expected 105. Losses become −50 deductible and −25
        // disallowed, and the net is 105 − 50 = 55.
        var s = FiscalSummaryCalculator.Calculate(matches, new() { dividend }, new() { interest }, 0.5m, new() { rights }, excess);

        Assert.Equal(500m, excess);                                // 1500 − 1000 de coste aún abierto
        Assert.Equal(0m, FiscalSummaryCalculator.CapitalReturnExcessForYear(txs, new[] { capitalReturn }, 2022));
        Assert.Equal((105m, -50m, -25m, 55m), (s.Gains, s.DeductibleLosses, s.DisallowedLosses, s.NetPatrimonial));
        // Dividend 100 gives gross 50, net (100 − 15 − 19) × 0.5 = 33 and foreign withholding 7.5.
        // Interest 30 gives 15, and the capital-return excess of 500 gives 250.
        Assert.Equal((50m, 33m, 7.5m, 15m, 5m, 250m), (s.GrossDividends, s.NetDividends, s.ForeignWithholding, s.GrossInterest, s.RightsSaleGains, s.CapitalReturnExcess));
        var lines = Modelo100Builder.Build(s);
        // 9.5 is half of the 19 domestic withholding. The disallowed loss has no line of its own.
        Assert.Equal(new[] { 105m, -50m, 55m, 50m, 9.5m, 7.5m, 33m, 15m }, lines.Select(l => l.Amount));
        Assert.DoesNotContain(lines, l => l.Concept.StartsWith("Modelo100."));
    }

    [Fact]
    public void LossCarryover_FourYearWindowOldestFirst_SuggestAndConsume()
    {
        var me = Guid.NewGuid();
        var other = Guid.NewGuid();
        FiscalLossCarryover L(Guid owner, int year, decimal amount) => new() { OwnerUserId = owner, OriginYear = year, RemainingAmount = amount };
        var all = new List<FiscalLossCarryover> { L(me, 2021, 50), L(me, 2018, 80), L(me, 2019, 100), L(me, 2022, 0), L(me, 2023, 40), L(other, 2020, 70) };

        // For 2023 the window covers 2019 to 2022, oldest first. 2018 is too old, 2022 has nothing
        // left and 2023 is the current year. Without an owner filter, the other user's 2020 entry
        // is included.
        Assert.Equal(new[] { 2019, 2020, 2021 }, FiscalLossCarryoverService.GetAvailable(all, 2023).Select(c => c.OriginYear));
        Assert.Equal(new[] { 2019, 2021 }, FiscalLossCarryoverService.GetAvailable(all, 2023, me).Select(c => c.OriginYear));

        // 120 is taken from the oldest entries first: all 100 from 2019, then 20 from 2021.
        var suggestions = FiscalLossCarryoverService.Suggest(all, 2023, 120m, me);
        Assert.Equal(new[] { (2019, 100m), (2021, 20m) }, suggestions.Select(s => (s.Entry.OriginYear, s.SuggestedAmount)));

        FiscalLossCarryoverService.ApplyAndConsume(suggestions);
        // Consuming changes the original entries: the 2019 entry drops to 0 and the 2021 entry to
        // 50 − 20 = 30.
        Assert.Equal(new[] { 0m, 30m }, new[] { all[2].RemainingAmount, all[0].RemainingAmount });
    }
}
