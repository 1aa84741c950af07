using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Analytics;

/// <summary>
/// One tax lot matched to a sale for the buyer/seller model: how much was sold from this buy, at what
/// cost, on what date. Aggregated per (sell, asset) it yields realised gain/loss; cumulating those per
/// fiscal year yields the base del ahorro for IRPF.
/// </summary>
public sealed class RealizedLotMatch
{
    public Asset Asset { get; set; } = null!;
    public DateTime BuyDate { get; set; }
    public DateTime SellDate { get; set; }
    public decimal Quantity { get; set; }
    public decimal BuyUnitPrice { get; set; }
    public decimal SellUnitPrice { get; set; }
    public decimal CostBasis { get; set; }
    public decimal SaleValue { get; set; }
    public decimal Profit => SaleValue - CostBasis;

    /// <summary>The transaction of the buy lot the matched quantity came from.</summary>
    public Guid BuyTransactionId { get; set; }

    /// <summary>
    /// True when this lot was a sale that landed within two calendar months of a same-asset BUY — see
    /// <see cref="TaxLotMatcher.ApplyTwoMonthRule"/>. The realised loss is kept on the row (so the user
    /// asks "what did I lose?") but excluded from the savings base the tax estimator computes.
    /// </summary>
    public bool LossDisallowed { get; set; }
}
