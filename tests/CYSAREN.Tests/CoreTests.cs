/*
 * Checks the core calculation engines on small hand-built portfolios whose expected figures are
 * traced in the asserts. It covers position rebuilding with splits and capital returns, FIFO
 * against average cost, performance filters, tax-lot matching with the two-month rule, sale
 * simulation and savings-tax brackets. It also covers tax-loss suggestions, the Sharpe ratio, the
 * three history reconstructions, duplicate detection, CSV parsing with column suggestions,
 * benchmark comparison and revaluation. The helpers Tx, Pf and D build every fixture, and each
 * test makes its own objects, so no test depends on another. Positions are read only after
 * CoreFactory.PortfolioEngine.Rebuild has filled them from the transactions and corporate actions.
 */
using CYSAREN.Core.Analytics;
using CYSAREN.Core.CostBasis;
using CYSAREN.Core.Engines;
using CYSAREN.Core.Factory;
using CYSAREN.Core.Import;
using CYSAREN.Core.Performance;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using Xunit;

namespace CYSAREN.Tests;

public class CoreTests
{
    private const TransactionType Buy = TransactionType.Buy;
    private const TransactionType Sell = TransactionType.Sell;

    /// <summary>
    /// A zero id gives a random Guid, and any other id becomes the last twelve digits of an
    /// otherwise zero Guid: id 9 gives ...000000000009 and id 1 gives ...000000000001. A test can
    /// therefore make a same-day sell sort before its buy by Id and check that the engines still
    /// apply the buy first.
    /// </summary>
    private static Transaction Tx(Asset asset, TransactionType type, DateTime date, decimal quantity, decimal price, decimal commission = 0m, int id = 0) => new()
    {
        Id = id == 0 ? Guid.NewGuid() : new Guid($"00000000-0000-0000-0000-{id:D12}"),
        Asset = asset, Type = type, Date = date, Quantity = quantity, Price = price, Commission = commission
    };

    /// <summary>
    /// Copies the arguments into a fresh Transactions collection and leaves every other setting at
    /// its default. With that default the cost-basis factory returns the FIFO engine, as the
    /// factory test asserts.
    /// </summary>
    private static Portfolio Pf(params Transaction[] transactions) => new() { Transactions = new(transactions) };

    private static DateTime D(int y, int m, int d) => new(y, m, d);

    [Fact]
    public void Rebuild_AppliesSplitOnlyToSharesHeldAtItsDate()
    {
        var a = new Asset { Ticker = "AAA", LastPrice = 15m };
        // This asset is bought and fully sold before the split, so the single position asserted
        // below shows that a closed asset is left out of Positions.
        var closed = new Asset { Ticker = "ZZZ" };
        var pf = Pf(Tx(a, Buy, D(2024, 1, 10), 10, 10), Tx(a, Buy, D(2024, 2, 10), 5, 6),
            Tx(closed, Buy, D(2024, 1, 10), 3, 5), Tx(closed, Sell, D(2024, 1, 11), 3, 6));
        // Dated between the two purchases, so only the first ten shares are doubled.
        pf.CorporateActions.Add(new CorporateAction { Asset = a, Date = D(2024, 1, 20), Type = CorporateActionType.Split, Ratio = 2 });

        CoreFactory.PortfolioEngine.Rebuild(pf);

        // 10 → 20 por el split, más las 5 compradas después: 25 (no 30). Coste 100 + 30 = 130.
        var p = Assert.Single(pf.Positions);
        Assert.Equal(25m, p.Quantity);
        Assert.Equal(130m, p.TotalCost);
        // Average price is total cost over quantity, 130 / 25 = 5.2, and market value uses
        // LastPrice, 25 × 15 = 375.
        Assert.Equal(5.2m, p.AveragePrice);
        Assert.Equal(375m, p.MarketValue);
    }

    [Fact]
    public void Rebuild_ReturnOfCapital_KeepsFractionsAndLeavesSoldSharesOut()
    {
        var fund = new Asset { Ticker = "FND", LastPrice = 9m };
        var stock = new Asset { Ticker = "STK", LastPrice = 12m };
        // The fund holds a fractional 10.5 units, and the stock is half sold on the same day the
        // fund's capital return is dated.
        var pf = Pf(Tx(fund, Buy, D(2024, 1, 10), 10.5m, 10), Tx(stock, Buy, D(2024, 1, 10), 10, 10), Tx(stock, Sell, D(2024, 6, 1), 5, 12));
        pf.CorporateActions.Add(new CorporateAction
        {
            Asset = fund, Date = D(2024, 6, 1), Type = CorporateActionType.ReturnOfCapital,
            CapitalReturnAmount = 21, CostBasisReduction = 21
        });
        // Dated before the stock's sale, so the reduction is spread over all ten shares and the
        // later sale removes its share of the lowered cost.
        pf.CorporateActions.Add(new CorporateAction
        {
            Asset = stock, Date = D(2024, 3, 1), Type = CorporateActionType.ReturnOfCapital,
            CapitalReturnAmount = 50, CostBasisReduction = 50
        });

        CoreFactory.PortfolioEngine.Rebuild(pf);

        // Ratio 1 no trunca: 10,5 participaciones; coste 105 − 21 = 84.
        var p = pf.Positions.Single(x => x.Asset == fund);
        Assert.Equal(10.5m, p.Quantity);
        Assert.Equal(84m, p.TotalCost);
        // 84 / 10.5 = 8 per unit.
        Assert.Equal(8m, p.AveragePrice);
        // Devolución de 50 sobre 10 acciones; se venden 5 después: las 5 que quedan cuestan 50 − 25 = 25.
        var s = pf.Positions.Single(x => x.Asset == stock);
        // The return cuts the cost from 100 to 50, or 5 per share, and the sale of 5 shares takes
        // 25 of it.
        Assert.Equal((5m, 25m), (s.Quantity, s.TotalCost));
    }

    [Fact]
    public void CostBasisEngines_FifoAndAverageCost()
    {
        var a = new Asset { Ticker = "AAA" };
        // Two buys at 10 and 20 followed by one sale of 15 at 25, so FIFO and average cost consume
        // different lots.
        var pf = Pf(Tx(a, Buy, D(2024, 1, 10), 10, 10), Tx(a, Buy, D(2024, 1, 11), 10, 20), Tx(a, Sell, D(2024, 1, 12), 15, 25));

        // FIFO: vende 10@10 y 5@20 → 375 − 200 = 175; quedan 5@20.
        var fifo = CostBasisEngineFactory.Create(pf);
        Assert.IsType<FifoEngine>(fifo);
        // GetAverageCost reports the cost of what remains, which under FIFO is the five shares
        // left from the second buy at 20.
        Assert.Equal((5m, 20m, 175m), (fifo.GetCurrentQuantity(pf, a), fifo.GetAverageCost(pf, a), fifo.GetRealizedProfit(pf, a)));

        // Coste medio 15: 375 − 225 = 150; quedan 5@15.
        pf.CostBasisMethod = CostBasisMethod.AverageCost;
        // The factory reads CostBasisMethod on each Create call, so changing the method before
        // calling again yields the other engine.
        var avg = CostBasisEngineFactory.Create(pf);
        Assert.IsType<AverageCostEngine>(avg);
        Assert.Equal((5m, 15m, 150m), (avg.GetCurrentQuantity(pf, a), avg.GetAverageCost(pf, a), avg.GetRealizedProfit(pf, a)));
    }

    [Fact]
    public void AverageCost_SameDayBuyComesBeforeSell()
    {
        var a = new Asset { Ticker = "AAA" };
        // La venta tiene el Id menor: antes se procesaba primero.
        var pf = Pf(Tx(a, Buy, D(2024, 1, 8), 10, 10, id: 5), Tx(a, Buy, D(2024, 1, 9), 10, 20, id: 9), Tx(a, Sell, D(2024, 1, 9), 10, 15, id: 1));
        // The two buys give 20 shares at an average of 15, and the same-day sale carries the
        // lowest Id. Matched before the second buy, it would sell at an average of 10 and realize
        // 50 instead of 0.
        pf.CostBasisMethod = CostBasisMethod.AverageCost;
        var engine = CostBasisEngineFactory.Create(pf);

        // Medio (100 + 200) / 20 = 15; venta 10@15 → 0, como PortfolioHistoryReconstructor.
        Assert.Equal(0m, engine.GetRealizedProfit(pf, a));
        Assert.Equal(15m, engine.GetAverageCost(pf, a));
        // [^1] is the last snapshot, whose cumulative realized profit must agree with the
        // cost-basis engine.
        Assert.Equal(0m, PortfolioHistoryReconstructor.Reconstruct(pf)[^1].RealizedProfit);
    }

    /// <summary>
    /// Fixture shared by the performance tests. Alpha is bought, sold twice across two years, pays
    /// a dividend with two withholdings and is topped up later, so it stays open but partly sold.
    /// Beta is a single losing buy. The different markets, types and names give each filter
    /// something to separate.
    /// </summary>
    private static (Portfolio Pf, Asset A, Asset B) PerformancePortfolio()
    {
        var a = new Asset { Ticker = "AAA", Name = "Alpha", LastPrice = 15m, Market = "MC", Type = AssetType.Stock };
        var b = new Asset { Ticker = "BBB", Name = "Beta", LastPrice = 8m, Market = "NYSE", Type = AssetType.ETF };
        var pf = Pf(
            Tx(a, Buy, D(2023, 3, 1), 10, 10, 5),   // coste 105 (10,5 por acción)
            Tx(a, Sell, D(2023, 6, 1), 4, 12, 2),   // 46 − 42 = 4
            Tx(a, Sell, D(2024, 2, 1), 3, 14, 1),   // 41 − 31,5 = 9,5
            new Transaction { Asset = a, Type = TransactionType.Dividend, Date = D(2024, 5, 1), GrossDividend = 10, WithholdingTax = 1.9m, WithholdingTaxOrigin = 1.5m },
            Tx(b, Buy, D(2024, 4, 1), 20, 10, 4),   // coste 204, vale 160
            Tx(a, Buy, D(2025, 1, 5), 2, 20));      // coste 40
        // Every transaction gets the same broker, so no broker value separates the two assets.
        foreach (var t in pf.Transactions) t.Broker = "IB";
        return (pf, a, b);
    }

    [Fact]
    public void Performance_FiltersByPeriodMarketAndStatus()
    {
        var (pf, a, b) = PerformancePortfolio();

        // Todo: A tiene 3@10,5 + 2@20 = 71,5 y vale 75 (+3,5); B −44. Realizado 13,5, dividendo neto 10 − 1,9 − 1,5 = 6,6.
        var all = PerformanceEngine.Calculate(pf, PerformanceEngine.CreateFilter());
        // Invested capital sums every buy including commission, 105 + 204 + 40 = 349. Market value
        // is 5 × 15 + 20 × 8 = 235. Total costs are the commissions 5 + 2 + 1 + 4 = 12.
        Assert.Equal((349m, 13.5m, -40.5m, 235m, 6.6m, 12m), (all.InvestedCapital, all.RealizedProfit, all.UnrealizedProfit, all.MarketValue, all.NetDividends, all.TotalCosts));
        // Profit is realized plus unrealized plus net dividends, 13.5 − 40.5 + 6.6 = −20.4, with
        // commissions not subtracted again because they already sit in those figures.
        Assert.Equal(-20.4m, all.Profit);
        CoreFactory.PortfolioEngine.Rebuild(pf);
        // Rebuild carries the same net dividend onto Alpha's position, so both paths agree.
        Assert.Equal(6.6m, pf.Positions.Single(p => p.Asset == a).Dividends);
        // Both assets are open, and only Alpha has had sales, so only one counts as partial.
        Assert.Equal((2, 1), (all.OpenPositionCount, all.PartialPositionCount));

        // 2024: solo la venta de 2024 (no la de 2023); A a final de año 3@10,5 valorada a 15 → +13,5.
        var y2024 = PerformanceEngine.Calculate(pf, new PerformanceFilter { Period = PerformancePeriod.ByYear, Year = 2024 });
        // The year filter counts the three transactions of that year and invests only Beta's 204.
        // It values Alpha without the following year's buy: 3 × 15 = 45 plus Beta's 160 gives 205,
        // and unrealized is 13.5 − 44 = −30.5.
        Assert.Equal((3, 204m, 9.5m, -30.5m, 205m), (y2024.TransactionCount, y2024.InvestedCapital, y2024.RealizedProfit, y2024.UnrealizedProfit, y2024.MarketValue));
        Assert.Equal(9.5m, y2024.Breakdown.Single(x => x.Name == "Alpha").RealizedProfit);

        // Entre fechas y por texto: solo la venta de Alpha de febrero de 2024.
        var range = PerformanceEngine.Calculate(pf, new PerformanceFilter { Period = PerformancePeriod.DateRange, StartDate = D(2024, 1, 1), EndDate = D(2024, 4, 30), SearchText = "alp" });
        // Beta's buy also falls inside the range, but its name does not contain the search text,
        // which matches "Alpha" regardless of case.
        Assert.Equal((1, 9.5m), (range.TransactionCount, range.RealizedProfit));

        // The market filter matches "NYSE" regardless of case.
        var nyse = PerformanceEngine.Calculate(pf, new PerformanceFilter { Markets = { "nyse" } });
        Assert.Equal("Beta", Assert.Single(nyse.Breakdown).Name);
        // Beta has no sales or dividends, so its profit is just its unrealized loss, 160 − 204.
        Assert.Equal(-44m, nyse.Profit);

        // Beta has never been sold, so the partially-closed filter keeps only Alpha.
        var partial = PerformanceEngine.Calculate(pf, new PerformanceFilter { Status = PositionStatusFilter.PartiallyClosed });
        Assert.Equal("Alpha", Assert.Single(partial.Breakdown).Name);
        Assert.Equal(23.6m, partial.Profit); // 13,5 + 3,5 + 6,6
    }

    [Fact]
    public void Performance_ProfitCountsFeesOnce()
    {
        var a = new Asset { Ticker = "AAA", Name = "Alpha" };
        // Both the buy and the sell carry a commission of 5.
        var pf = Pf(Tx(a, Buy, D(2024, 1, 10), 10, 10, 5), Tx(a, Sell, D(2024, 2, 10), 10, 12, 5));

        // (120 − 5) − (100 + 5) = 10: las comisiones ya están en el realizado.
        var r = PerformanceEngine.Calculate(pf, new PerformanceFilter());
        Assert.Equal((10m, 10m, 10m), (r.TotalCosts, r.Profit, Assert.Single(r.Breakdown).Profit));
        // Return is profit over invested capital including the buy commission: 10 / 105 × 100.
        Assert.Equal(10m / 105m * 100m, r.ReturnPct);
    }

    [Fact]
    public void Performance_SameDayPartialSaleIsPartiallyClosed()
    {
        var a = new Asset { Ticker = "AAA", Name = "Alpha", LastPrice = 20m };
        // The sell has a lower Id than the same-day buy. The sale of 4 out of 10 leaves the
        // position partially closed only if the buy is applied first.
        var pf = Pf(Tx(a, Buy, D(2024, 1, 9), 10, 20, id: 9), Tx(a, Sell, D(2024, 1, 9), 4, 15, id: 1));

        var r = PerformanceEngine.Calculate(pf, new PerformanceFilter { Status = PositionStatusFilter.PartiallyClosed });
        Assert.Equal((1, 1), (r.Breakdown.Count, r.PartialPositionCount));
        Assert.Equal(-20m, r.RealizedProfit); // 4 × (15 − 20)
    }

    [Fact]
    public void TaxLots_TwoMonthRuleAndCapitalReturnExcess()
    {
        var a = new Asset { Ticker = "AAA" };
        var b = new Asset { Ticker = "BBB" };
        // The split below turns the first lot of AAA into 20 shares at 10, so the sale of 5 at 8
        // is matched at a unit cost of 10.
        var tx = new List<Transaction>
        {
            Tx(a, Buy, D(2024, 1, 10), 10, 20),
            Tx(a, Sell, D(2024, 3, 1), 5, 8),     // tras el split 20@10: pierde 5 × 2 = 10
            Tx(a, Buy, D(2024, 4, 15), 5, 9),     // recompra a menos de dos meses → pérdida no computable
            Tx(b, Buy, D(2024, 1, 10), 10, 10),
            Tx(b, Sell, D(2024, 6, 1), 10, 8, 2), // 78 − 100 = −22, sin recompra
        };
        // Dated between AAA's buy and its sale.
        var split = new CorporateAction { Asset = a, Date = D(2024, 2, 1), Type = CorporateActionType.Split, Ratio = 2 };

        var matches = TaxLotMatcher.Match(tx, [split]);
        // ApplyTwoMonthRule updates the matches in place and flags a loss when the same asset is
        // bought again within two months. AAA's repurchase follows its sale by about six weeks,
        // while BBB has none.
        TaxLotMatcher.ApplyTwoMonthRule(matches, tx);

        Assert.Equal(2, matches.Count);
        Assert.Equal(("AAA", 5m, 10m, 40m, -10m, true), (matches[0].Asset.Ticker, matches[0].Quantity, matches[0].BuyUnitPrice, matches[0].SaleValue, matches[0].Profit, matches[0].LossDisallowed));
        // The sell unit price is net of commission: (10 × 8 − 2) / 10 = 7.8.
        Assert.Equal(("BBB", 7.8m, -22m, false), (matches[1].Asset.Ticker, matches[1].SellUnitPrice, matches[1].Profit, matches[1].LossDisallowed));

        // Devolución de 70 sobre un coste de 50: 20 de exceso; sobre un valor sin compras, todo es exceso.
        var c = new Asset { Ticker = "CCC" };
        var cTx = new List<Transaction> { Tx(c, Buy, D(2024, 1, 1), 10, 5) };
        var actions = new List<CorporateAction>
        {
            new() { Asset = c, Date = D(2024, 5, 1), Type = CorporateActionType.ReturnOfCapital, CapitalReturnAmount = 70, CostBasisReduction = 70 },
            new() { Asset = b, Date = D(2024, 5, 1), Type = CorporateActionType.ReturnOfCapital, CapitalReturnAmount = 10, CostBasisReduction = 10 },
        };
        // CCC's return of 70 exceeds its cost of 50 by 20. BBB has no buys in this list, so its
        // whole return of 10 counts as excess.
        Assert.Equal([("CCC", 20m), ("BBB", 10m)], TaxLotMatcher.CapitalReturnExcesses(cTx, actions).Select(e => (e.Action.Asset!.Ticker, e.ExcessPortfolioCurrency)));

        // Vendidas después, el coste ya es cero: todo el importe es ganancia.
        cTx.Add(Tx(c, Sell, D(2024, 6, 1), 10, 6));
        var sold = Assert.Single(TaxLotMatcher.Match(cTx, actions));
        // The earlier return left the cost basis at zero rather than below it, so the sale of 10 ×
        // 6 = 60 is all profit.
        Assert.Equal((0m, 60m), (sold.CostBasis, sold.Profit));
    }

    [Fact]
    public void TaxLotsAndHistory_SameDayBuyAndSellAreMatched()
    {
        var a = new Asset { Ticker = "AAA" };
        // La venta tiene el Id menor: antes quedaba sin emparejar.
        var tx = new List<Transaction> { Tx(a, Buy, D(2024, 3, 1), 10, 10, id: 9), Tx(a, Sell, D(2024, 3, 1), 10, 12, id: 1) };

        // Despite the sell's lower Id, the whole lot is matched: cost 100, sale 120.
        var match = Assert.Single(TaxLotMatcher.Match(tx));
        Assert.Equal((10m, 100m, 120m, 20m), (match.Quantity, match.CostBasis, match.SaleValue, match.Profit));
        var day = Assert.Single(PortfolioHistoryReconstructor.Reconstruct(tx));
        // Both transactions fall on one date, so there is a single snapshot, and no cost remains
        // after the full sale.
        Assert.Equal((20m, 0m), (day.RealizedProfit, day.TotalCost));
    }

    [Fact]
    public void SaleSimulator_GainTaxedAtMarginalRateAndWashSaleLoss()
    {
        var a = new Asset { Ticker = "AAA" };
        // Two lots, 10 at 10 and 5 at 20. Sales draw from the oldest lot first, so four shares
        // cost 40.
        var tx = new List<Transaction> { Tx(a, Buy, D(2024, 1, 10), 10, 10), Tx(a, Buy, D(2024, 5, 15), 5, 20) };

        // 4@15 − 2 de comisión = 58, coste 40 → 18 al 21 % (la base ya pasa de 6.000) = 3,78.
        var gain = SaleSimulator.Simulate(tx, null, a, 4, 15, 2, 10_000m, D(2024, 6, 1))!;
        // The last three arguments are the commission, the taxable base already accumulated and
        // the sale date. NetProceeds is sale value minus estimated tax: 58 − 3.78 = 54.22.
        Assert.Equal((4m, 58m, 40m, 18m, 18m, 3.78m, 54.22m), (gain.Quantity, gain.SaleValue, gain.CostBasis, gain.Gain, gain.TaxableGain, gain.EstimatedTax, gain.NetProceeds));

        // 10@8 contra 10@10: −20, pero hubo compra el 15/5 → no computa ni ahorra impuesto.
        var loss = SaleSimulator.Simulate(tx, null, a, 10, 8, 0, 10_000m, D(2024, 6, 1))!;
        // The loss comes with a purchase less than a month earlier, so it is disallowed and
        // nothing is taxable.
        Assert.Equal((-20m, true, 0m, 0m), (loss.Gain, loss.LossDisallowed, loss.TaxableGain, loss.EstimatedTax));

        // An asset with no transactions gives null rather than a result.
        Assert.Null(SaleSimulator.Simulate(tx, null, new Asset { Ticker = "NOPE" }, 1, 10, 0, 0m));

        // Con el primer lote ya vendido ese mismo día, solo cuentan los lotes de la simulada: 4 del segundo (coste 80),
        // aunque la venta anotada tenga un Id mayor.
        var recorded = Tx(a, Sell, D(2024, 6, 1), 10, 12);
        // This is the largest possible Id, so an Id-ordered pass would place the recorded sale
        // last. The simulator still applies it before the simulated sale.
        recorded.Id = new Guid("ffffffff-0000-0000-0000-000000000000");
        var after = SaleSimulator.Simulate([.. tx, recorded], null, a, 4, 15, 2, 10_000m, D(2024, 6, 1))!;
        // The recorded sale uses all ten shares of the first lot, so the simulated four come from
        // the second lot at 20: 58 − 80 = −22.
        Assert.Equal((4m, 80m, -22m), (after.Quantity, after.CostBasis, after.Gain));
    }

    [Fact]
    public void SavingsTax_BracketsAndMarginal()
    {
        Assert.Equal(12_680m, SavingsTaxCalculator.EstimateTax(60_000m));             // 1.140 + 9.240 + 2.300
        Assert.Equal(86_880m, SavingsTaxCalculator.EstimateTax(350_000m));            // … + 34.500 + 27.000 + 15.000
        // A negative base yields no tax.
        Assert.Equal(0m, SavingsTaxCalculator.EstimateTax(-5m));
        // MarginalTax taxes the gain on top of the given base, so a gain of 2,000 over a base of
        // 5,000 straddles the bracket edge at 6,000.
        Assert.Equal(400m, SavingsTaxCalculator.MarginalTax(5_000m, 2_000m));        // 1.000 × 19 % + 1.000 × 21 %
    }

    [Fact]
    public void TaxLossHarvesting_ListsLossesWorstFirstWithRecentBuyWarning()
    {
        var a = new Asset { Ticker = "AAA", LastPrice = 15m };
        var b = new Asset { Ticker = "BBB", LastPrice = 8m };
        var c = new Asset { Ticker = "CCC", LastPrice = 1m };
        // BBB gets a second buy shortly before the evaluation date, which should raise the
        // recent-purchase warning. CCC is in profit and should not be listed.
        var pf = Pf(Tx(a, Buy, D(2024, 1, 10), 10, 20), Tx(b, Buy, D(2024, 1, 10), 10, 10), Tx(b, Buy, D(2024, 5, 20), 5, 8), Tx(c, Buy, D(2024, 1, 10), 10, 0.5m));
        CoreFactory.PortfolioEngine.Rebuild(pf);

        // A: 150 − 200 = −50; B: 120 − 140 = −20 con compra el 20/5; C gana y no aparece.
        var s = TaxLossHarvestingAdvisor.Suggest(pf.Positions, pf.Transactions, D(2024, 6, 1));
        // Results are ordered by loss, largest first. Losses are rounded to ten decimals before
        // they are compared.
        Assert.Equal([("AAA", -50m, false), ("BBB", -20m, true)], s.Select(x => (x.Asset.Ticker, decimal.Round(x.UnrealizedLoss, 10), x.RecentPurchaseWarning)));
    }

    [Fact]
    public void SharpeRatio_FromHistory()
    {
        // Rentabilidades +10, −10, +10, +10, −10 % en un año exacto: media 2 % × 5 = 10 %,
        // desviación √0,0096 × √5 = √0,048 → Sharpe (10 − 2) / 21,9089 = 0,36515.
        decimal[] values = [100m, 110m, 99m, 108.9m, 119.79m, 107.811m];
        var pf = new Portfolio();
        // Snapshots are 73.05 days apart, so the five intervals span 365.25 days and the return
        // annualizes over exactly one year.
        for (var i = 0; i < values.Length; i++)
            pf.History.Add(new PortfolioSnapshot { Date = D(2024, 1, 1).AddHours(i * 73.05 * 24), MarketValue = values[i] });

        var r = SharpeRatioCalculator.Calculate(pf, 2m)!;
        Assert.Equal(10m, decimal.Round(r.AnnualizedReturnPct, 6));
        Assert.Equal(21.9089m, decimal.Round(r.AnnualizedVolatilityPct, 4));
        // The 2 passed to Calculate is the risk-free rate subtracted from the 10 % return before
        // dividing by volatility.
        Assert.Equal(0.36515m, decimal.Round(r.Sharpe, 5));

        // Dropping the last snapshot leaves five points.
        pf.History.RemoveAt(5);
        Assert.Null(SharpeRatioCalculator.Calculate(pf, 2m)); // menos de 6 puntos
    }

    [Fact]
    public void HistoryReconstruction_AllThreeForms()
    {
        var a = new Asset { Ticker = "AAA" };
        // A has no LastPrice, while B has a LastPrice of 7 and never has quotes.
        var b = new Asset { Ticker = "BBB", LastPrice = 7m };
        var tx = new List<Transaction>
        {
            Tx(a, Buy, D(2024, 1, 8), 10, 10, 2),   // coste 102
            Tx(a, Sell, D(2024, 1, 10), 4, 12, 1),  // 47 − 40,8 = 6,2
            new() { Asset = a, Type = TransactionType.Dividend, Date = D(2024, 1, 10), GrossDividend = 5, WithholdingTax = 1 },
            Tx(b, Buy, D(2024, 1, 11), 5, 6),       // coste 30
        };
        // Only A has price points, on two dates.
        var prices = new Dictionary<Guid, IReadOnlyList<AssetPricePoint>>
        {
            [a.Id] = [new() { Date = D(2024, 1, 9), Close = 11 }, new() { Date = D(2024, 1, 12), Close = 13 }]
        };

        var byTx = PortfolioHistoryReconstructor.Reconstruct(Pf([.. tx]));
        // Reconstruct emits one snapshot per transaction date, and the sale and the dividend share
        // a date.
        Assert.Equal([D(2024, 1, 8), D(2024, 1, 10), D(2024, 1, 11)], byTx.Select(s => s.Date));
        // Remaining cost is 6 × 10.2 + 30 = 91.2. Realized profit is 48 − 1 − 40.8 = 6.2.
        // Dividends are net of withholding, 5 − 1 = 4, and TotalProfit adds them: 6.2 + 4 = 10.2.
        Assert.Equal((91.2m, 6.2m, 4m, 10.2m), (byTx[2].TotalCost, byTx[2].RealizedProfit, byTx[2].Dividends, byTx[2].TotalProfit));

        // En las fechas con cotización; B sin cotizaciones se valora a su coste: 6 × 13 + 30 = 108.
        var real = PortfolioHistoryReconstructor.ReconstructWithRealPrices(tx, prices);
        Assert.Equal([D(2024, 1, 9), D(2024, 1, 12)], real.Select(s => s.Date));
        // real[0] is 10 × 11. Profit adds unrealized 108 − 91.2 = 16.8 to realized 6.2 for 23, and
        // TotalProfit adds the 4 of dividends.
        Assert.Equal((110m, 108m, 23m, 27m), (real[0].MarketValue, real[1].MarketValue, real[1].Profit, real[1].TotalProfit));

        // Diario sin fines de semana salvo el último día; B a su último precio × cambio 2 = 70.
        var daily = PortfolioHistoryReconstructor.ReconstructDailyWithPriceFallback(tx, prices, D(2024, 1, 14), (x, _) => x == b ? 2m : 1m, out var estimated);
        // The delegate gives an exchange rate per asset and date: 2 for B and 1 otherwise.
        // Saturday is skipped, but the Sunday end date is kept.
        Assert.Equal([D(2024, 1, 8), D(2024, 1, 9), D(2024, 1, 10), D(2024, 1, 11), D(2024, 1, 12), D(2024, 1, 14)], daily.Select(s => s.Date));
        // Before A's first quote, its first close of 11 is used (10 × 11). After the sale the
        // value is 6 × 11 = 66. From B's buy onward, 5 × 7 × 2 = 70 is added. After A's close of
        // 13 the value is 78 + 70 = 148, carried to the end date.
        Assert.Equal([110m, 110m, 66m, 136m, 148m, 148m], daily.Select(s => s.MarketValue));
        // Flagged as estimated are the day priced from a later quote and the days that use B's
        // LastPrice. The day after A's sale uses the previous close carried forward and is not
        // flagged.
        Assert.Equal([D(2024, 1, 8), D(2024, 1, 11), D(2024, 1, 12), D(2024, 1, 14)], estimated.Order());

        // Con cotizaciones: D en dólares a cambio 0,5 cuesta 50 € y vale 10 × 12 × 0,5 = 60 €; de C se venden 15
        // con 10 compradas: realiza 20 y las 5 de más quedan a −60 de coste y −5 × 12 de valor. Beneficio 10 + 20.
        var c = new Asset { Ticker = "CCC" };
        var d = new Asset { Ticker = "DDD", Currency = "USD" };
        var usd = Tx(d, Buy, D(2024, 1, 8), 10, 10);
        // The rate is set on the transaction itself, so its cost converts at 0.5: 10 × 10 × 0.5 =
        // 50.
        usd.ExchangeRate = 0.5m;
        prices[c.Id] = prices[d.Id] = [new() { Date = D(2024, 1, 10), Close = 12 }];
        // The last snapshot falls on the only quoted date, after C's oversale.
        var last = PortfolioHistoryReconstructor.ReconstructWithRealPrices([usd, Tx(c, Buy, D(2024, 1, 8), 10, 10), Tx(c, Sell, D(2024, 1, 9), 15, 12)],
            prices, (x, _) => x == d ? 0.5m : 1m)[^1];
        // The five shares sold beyond the ten held count at −60 in both cost and value, cancelling
        // D's value of 60. Value is 60 − 60 = 0, cost is 50 − 60 = −10, and profit is 0 − (−10)
        // plus 20 realized = 30.
        Assert.Equal((0m, -10m, 30m), (last.MarketValue, last.TotalCost, last.Profit));
    }

    [Fact]
    public void DuplicateDetection_ExactThenSimilar()
    {
        var a = new Asset { Ticker = "AAA" };
        var exact = Tx(a, Buy, D(2024, 1, 10), 10, 20);
        var similar = Tx(a, Buy, D(2024, 1, 12), 10, 20.1m);
        // Besides the exact and similar entries, the list holds one buy ten days later, one sell
        // on the same day and one buy of another ticker, none of which should match.
        var existing = new[] { similar, exact, Tx(a, Buy, D(2024, 1, 20), 10, 20), Tx(a, Sell, D(2024, 1, 10), 10, 20), Tx(new Asset { Ticker = "BBB" }, Buy, D(2024, 1, 10), 10, 20) };
        // A separate Asset object with a lower-case ticker, so matching goes by ticker text
        // regardless of case, not by object identity.
        var candidate = Tx(new Asset { Ticker = "aaa" }, Buy, D(2024, 1, 10), 10, 20);

        var found = DuplicateTransactionChecker.FindPotentialDuplicates(candidate, existing);
        // Exact matches come before similar ones, even though the similar one appears first in the
        // input.
        Assert.Equal([(exact, DuplicateMatchLevel.Exact), (similar, DuplicateMatchLevel.Similar)], found.Select(m => (m.ExistingTransaction, m.Level)));
    }

    [Fact]
    public void CsvImport_ParsesAndSuggestsColumns()
    {
        // The text mixes CRLF and LF endings and has a blank line. It also has a quoted field
        // holding doubled quotes, the delimiter and a line break, plus a trailing empty field.
        var csv = "Fecha;Tipo;ISIN;Títulos;Precio unitario;Comisión;Notas\r\n2024-01-10;Compra;ES0113900J37;100;3,50;\"1,5\";\"dice \"\"hola\"\"; y\nmás\"\r\n\r\n2024-02-01;Venta;ES0113900J37;50;4;0;\n";

        var r = CsvParser.Parse(csv);
        // The delimiter is detected from the content.
        Assert.Equal(';', r.Delimiter);
        // The blank line yields no row.
        Assert.Equal(2, r.Rows.Count);
        Assert.Equal(["2024-01-10", "Compra", "ES0113900J37", "100", "3,50", "1,5", "dice \"hola\"; y\nmás"], r.Rows[0]);
        // The trailing delimiter gives an empty last field rather than a missing one.
        Assert.Equal("", r.Rows[1][6]);

        // Three extra headers test an exchange-fee column, a second date header mapped to the same
        // field as the first, and an unknown header mapped to Ignore.
        var map = ImportColumnMappingSuggester.Suggest([.. r.Headers, "Tipo cambio", "Trade_Date", "Importe"]);
        // The suggested fields are compared in header order.
        Assert.Equal(
            [ImportField.Date, ImportField.TransactionType, ImportField.Ticker, ImportField.Quantity, ImportField.Price, ImportField.Commission, ImportField.Notes,
             ImportField.CurrencyExchangeFee, ImportField.Date, ImportField.Ignore],
            map.Values);
    }

    [Fact]
    public void Benchmark_ComparesReturn()
    {
        // (50 + 30 + 20) / 1.000 = 10 % frente a 8 %.
        var performance = new PerformanceSummary { InvestedCapital = 1000, UnrealizedProfit = 50, RealizedProfit = 30, Dividends = 20 };
        // Portfolio return is (unrealized + realized + dividends) / invested × 100, and Alpha is
        // that return minus the benchmark's 8.
        var r = new BenchmarkEngine().Compare(new Portfolio(), performance, 8m, "IBEX 35");
        Assert.Equal(("IBEX 35", 10m, 2m, true), (r.BenchmarkName, r.PortfolioReturn, r.Alpha, r.Outperformed));
    }

    [Fact]
    public void MarketValueEngine_RevaluesPositionsAtLastPrice()
    {
        var a = new Asset { Ticker = "AAA", LastPrice = 15m };
        var pf = Pf(Tx(a, Buy, D(2024, 1, 10), 10, 20));
        CoreFactory.PortfolioEngine.Rebuild(pf);

        // The price is raised after Rebuild, and Calculate revalues the position: 10 × 25 = 250,
        // with profit 250 − 200 = 50.
        a.LastPrice = 25m;
        new MarketValueEngine().Calculate(pf);
        Assert.Equal((25m, 250m, 50m), (pf.Positions[0].CurrentPrice, pf.MarketValue, pf.Profit));
    }
}
