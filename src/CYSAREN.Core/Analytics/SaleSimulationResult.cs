/*
 * Carries the outcome of a simulated sale, with gain and net proceeds derived from the stored
 * value, cost basis and estimated tax.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Analytics;

public sealed class SaleSimulationResult
{
    public Asset Asset { get; set; } = null!;
    public decimal Quantity { get; set; }
    public decimal SaleValue { get; set; }
    public decimal CostBasis { get; set; }
    public decimal Gain => SaleValue - CostBasis;
    public List<RealizedLotMatch> Lots { get; set; } = [];
    public bool LossDisallowed { get; set; }

    public decimal TaxableGain { get; set; }

    public decimal EstimatedTax { get; set; }
    /// <summary>
    /// A negative tax estimate is treated as zero, so proceeds never exceed SaleValue.
    /// </summary>
    public decimal NetProceeds => SaleValue - Math.Max(0, EstimatedTax);
}
