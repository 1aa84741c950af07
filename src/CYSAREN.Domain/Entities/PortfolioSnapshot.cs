/*
 * Frozen totals of a portfolio on one day, filled by Portfolio.RecordSnapshot; TotalProfit is
 * unrealized profit plus the realized profit passed in.
 */
namespace CYSAREN.Domain.Entities;

public sealed class PortfolioSnapshot
{
    public DateTime Date { get; set; }
    public decimal TotalCost { get; set; }
    public decimal MarketValue { get; set; }
    public decimal Profit { get; set; }
    public decimal RealizedProfit { get; set; }
    public decimal TotalProfit { get; set; }
    public decimal Dividends { get; set; }
    public decimal ReturnPct { get; set; }
}
