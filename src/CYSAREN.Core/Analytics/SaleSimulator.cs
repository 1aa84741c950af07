using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Analytics;

/// <summary>
/// Simulates selling a quantity of an already-held asset at a given price and reports the hypothetical
/// gain under Spanish savings-income tax rules (FIFO matching + wash-sale check). The savings base the
/// sale would produce is also summed against the existing from-assets base so the analyser can show the
/// marginal impact — the simulator is what gives the treasurer a way to delay a sale to next year.
/// </summary>
public static class SaleSimulator
{
    /// <summary>
    /// Runs the simulation. Null if the asset has no tax-relevant holdings, if none of the requested
    /// quantity can be matched against open lots, or if the inputs are degenerate. The price is taken to
    /// be in the portfolio currency (exchange rate 1); the caller can pass a converted price directly.
    /// </summary>
    public static SaleSimulationResult? Simulate(
        IEnumerable<Transaction> transactions,
        IEnumerable<CorporateAction>? corporateActions,
        Asset asset,
        decimal quantity,
        decimal price,
        decimal commission,
        decimal existingSavingsBase,
        DateTime? date = null)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        // Degenerate inputs return null instead of throwing. Only a null transaction sequence
        // throws.
        if (asset is null || quantity <= 0m || price <= 0m) return null;

        var tx = transactions.ToList();
        // The currency comes from the first transaction of any asset, or "EUR" when there are
        // none. The simulated sale is booked in it at rate 1.
        var portfolioCurrency = tx.FirstOrDefault()?.PortfolioCurrency ?? "EUR";
        var sale = new Transaction
        {
            Id = Guid.AllBitsSet, // Sorts after the sales already recorded on the same day
            Asset = asset,
            Type = TransactionType.Sell,
            Date = date ?? DateTime.Now,
            Quantity = quantity,
            Price = price,
            Commission = Math.Max(0m, commission),
            Currency = portfolioCurrency,
            PortfolioCurrency = portfolioCurrency,
            ExchangeRate = 1m,
        };

        // Only this asset's history plus the simulated sale is matched, so lots of other assets
        // cannot absorb the sale.
        var assetTx = tx.Where(t => t.Asset is not null && t.Asset.Id == asset.Id).ToList();
        assetTx.Add(sale);
        var assetActions = corporateActions is null
            ? null
            : corporateActions.Where(a => a.Asset is not null && a.Asset.Id == asset.Id).ToList();
        var lots = TaxLotMatcher.Match(assetTx, assetActions);

        // Apply the 2-month wash-sale rule so the simulator doesn't recommend a sale the user cannot
        // realise (the loss isn't allowed back). The rule needs the full sibling list — losses on this
        // asset that this sale itself crystallises are exactly what pulls back wash-candidates.
        TaxLotMatcher.ApplyTwoMonthRule(lots, assetTx);

        // The new sale's own lots are the ones we want to report; older realised lots are excluded.
        var newLots = lots.Where(l => l.SellTransactionId == sale.Id).ToList();
        if (newLots.Count == 0) return null; // e.g. nothing to sell — silent no-op

        var saleValue = newLots.Sum(l => l.SaleValue);
        var costBasis = newLots.Sum(l => l.CostBasis);
        // This is true if any lot of the sale is disallowed, even when other lots still count
        // toward the gain.
        var lossDisallowed = newLots.Any(l => l.LossDisallowed);

        // Gain recognised this sale. CGT is not netted across assets — only the from-assets savings
        // base is. We approximate the marginal tax by applying the from-assets bracket to the new
        // savings base and subtracting the one on the existing base. Negative (loss) lots flow through
        // as a negative delta, so a simulated loss actually reduces the existing tax bill rather than
        // just being written off — the calculator tells you exactly how much it saves on the rate.
        var taxableGain = newLots.Where(l => !l.LossDisallowed || l.Profit >= 0m).Sum(l => l.Profit);

        // Quantity is the amount actually matched against lots, which can be less than requested
        // when holdings fall short.
        return new SaleSimulationResult
        {
            Asset = asset,
            Quantity = newLots.Sum(l => l.Quantity),
            SaleValue = saleValue,
            CostBasis = costBasis,
            LossDisallowed = lossDisallowed,
            TaxableGain = taxableGain,
            EstimatedTax = SavingsTaxCalculator.MarginalTax(existingSavingsBase, taxableGain),
            Lots = newLots,
        };
    }
}
