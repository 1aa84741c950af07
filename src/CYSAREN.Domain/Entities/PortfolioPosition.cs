/*
 * Holding of one asset whose market value and profit come from quantity, current price and total
 * cost. For example, 10 × 12 with a cost of 100 gives a profit of 20.
 */
namespace CYSAREN.Domain.Entities;

public sealed class PortfolioPosition
{
    public Asset Asset { get; set; } = null!;
    public decimal Quantity { get; set; }
    public decimal AveragePrice { get; set; }
    public decimal TotalCost { get; set; }
    public decimal CurrentPrice { get; set; }
    public decimal Dividends { get; set; }

    public decimal MarketValue => Quantity * CurrentPrice;
    public decimal Profit => MarketValue - TotalCost;
    public decimal ReturnPct => TotalCost == 0 ? 0m : Profit / TotalCost * 100m;
}
