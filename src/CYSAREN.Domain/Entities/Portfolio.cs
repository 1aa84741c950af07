/*
 * Holds a portfolio's transactions, corporate actions, positions and history, and recomputes its
 * totals from Positions on every read. Transactions and corporate actions are observable
 * collections, so bound views see additions. RecordSnapshot freezes the current totals into
 * History.
 */
using System.Collections.ObjectModel;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Entities;

public sealed class Portfolio
{
    public string Name { get; set; } = string.Empty;
    public string BaseCurrency { get; set; } = "EUR";
    public CostBasisMethod CostBasisMethod { get; set; } = CostBasisMethod.Fifo;

    public ObservableCollection<Transaction> Transactions { get; set; } = new();
    public ObservableCollection<CorporateAction> CorporateActions { get; set; } = new();
    public List<PortfolioPosition> Positions { get; set; } = new();
    public List<PortfolioSnapshot> History { get; set; } = new();
    public List<PortfolioOwnership> Owners { get; set; } = new();
    public List<AssetPriceHistory> AssetPriceHistories { get; set; } = new();
    public List<ForeignAssetManualEntry> ForeignAssetManualEntries { get; set; } = new();

    // Efectivo disponible en la cartera.
    public decimal Liquidity { get; set; }

    public decimal MarketValue => Positions.Sum(p => p.MarketValue);
    public decimal TotalCost => Positions.Sum(p => p.TotalCost);
    public decimal Profit => Positions.Sum(p => p.Profit);
    public decimal Dividends => Positions.Sum(p => p.Dividends);
    public decimal TotalPortfolioValue => MarketValue + Liquidity;
    /// <summary>
    /// Returns 0 instead of dividing by zero when there is no cost; a cost of 1000 and a profit of
    /// 50 give 5.
    /// </summary>
    public decimal ReturnPct => TotalCost == 0 ? 0m : Profit / TotalCost * 100m;

    public void AddCorporateAction(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Matches by Id, so adding the same action twice keeps one copy, while distinct objects
        // with equal fields are both kept.
        if (!CorporateActions.Any(a => a.Id == action.Id))
            CorporateActions.Add(action);
    }

    public void RecordSnapshot(DateTime date, decimal realizedProfit = 0m)
    {
        // Dropping any snapshot of the same calendar day first means a second call on one day
        // replaces the earlier one; the time of day is discarded.
        History.RemoveAll(s => s.Date.Date == date.Date);
        History.Add(new PortfolioSnapshot
        {
            Date = date.Date,
            TotalCost = TotalCost,
            MarketValue = MarketValue,
            Profit = Profit,
            RealizedProfit = realizedProfit,
            TotalProfit = Profit + realizedProfit,
            Dividends = Dividends,
            ReturnPct = ReturnPct
        });
    }
}
