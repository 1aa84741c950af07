/*
 * Rebuilds a portfolio's positions from its transactions, one per distinct asset, and then adjusts
 * each position for that asset's corporate actions. The injected position builder fills quantity
 * and average price. ApplyCorporateActions then rescales them in date order for ratios and cost
 * basis reductions. Only positions with a non-zero quantity are kept. The parameterless
 * constructor uses the shared builder from CoreFactory.
 */
using CYSAREN.Core.Builders;
using CYSAREN.Core.CostBasis;
using CYSAREN.Core.Factory;
using CYSAREN.Core.Interfaces;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Engines;

public sealed class PortfolioEngine : IPortfolioEngine
{
    private readonly IPositionBuilder _positionBuilder;

    public PortfolioEngine()
        : this(CoreFactory.PositionBuilder)
    {
    }

    public PortfolioEngine(IPositionBuilder positionBuilder)
    {
        ArgumentNullException.ThrowIfNull(positionBuilder);

        _positionBuilder = positionBuilder;
    }

    public void Rebuild(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);

        // Assets are grouped by Id and the first instance met is kept, so distinct objects sharing
        // an Id produce one position.
        var assets = portfolio.Transactions
            .Where(t => t.Asset != null)
            .Select(t => t.Asset!)
            .GroupBy(a => a.Id)
            .Select(g => g.First())
            .ToList();

        // Clearing first makes every call replace the whole list instead of appending to it.
        portfolio.Positions.Clear();

        foreach (var asset in assets)
        {
            var position = new PortfolioPosition
            {
                Asset = asset
            };

            _positionBuilder.Build(portfolio, position);
            ApplyCorporateActions(portfolio, position);

            // Positions closed by transactions or by a corporate action are left out.
            if (position.Quantity != 0)
            {
                portfolio.Positions.Add(position);
            }
        }
    }

    private static void ApplyCorporateActions(Portfolio portfolio, PortfolioPosition position)
    {
        if (position.Asset is null)
        {
            return;
        }

        // Quantity from transactions alone; the gap between this and position.Quantity carries the
        // effect of earlier actions into later ones.
        var transactionQuantity = position.Quantity;

        foreach (var action in portfolio.CorporateActions
                         .Where(a => a.Asset != null && a.Asset.Id == position.Asset.Id && a.Ratio > 0)
                         .OrderBy(a => a.Date)
                         .ThenBy(a => a.Id)
                         .ToList())
        {
            // The action applies to what was held on its date, not to later purchases.
            var held = QuantityAt(portfolio, position.Asset, action.Date) + position.Quantity - transactionQuantity;
            // Held quantity on the action date, plus what earlier actions added: if an earlier
            // action turned 100 into 200, later actions see 100 more than transactions alone give.
            action.QuantityBefore = held;
            action.QuantityAfter = held;
            // With a ratio of exactly 1, QuantityAfter stays equal to held and the calculator is
            // not called.
            if (action.Ratio != 1m)
                Domain.Services.CorporateActionCalculator.Calculate(action);
            // Only the held part changes and later purchases keep their count: with 100 held
            // becoming 200 and 50 bought afterwards, 150 becomes 250.
            var quantity = position.Quantity + action.QuantityAfter - held;

            if (action.Ratio != 1m && position.AveragePrice > 0 && quantity != 0)
            {
                // Total cost is preserved: 150 at 10 becoming 250 gives an average of 1500 / 250 =
                // 6.
                position.AveragePrice = position.AveragePrice * position.Quantity / quantity;
            }

            position.Quantity = quantity;

            if (action.CostBasisReduction > 0 && position.Quantity != 0 && action.QuantityAfter > 0)
            {
                // total is negative for a short, so the reduction is applied to its magnitude and
                // the sign is restored.
                var total = position.Quantity * position.AveragePrice;
                // Only the shares held on the action date that are still held keep their part of the reduction.
                var stillHeld = Math.Min(action.QuantityAfter, Math.Abs(position.Quantity));
                // The reduction is prorated to shares still held: a reduction of 100 on 200 shares
                // with 150 still held removes 75.
                var reduction = action.CostBasisReductionPortfolioCurrency * stillHeld / action.QuantityAfter;
                // Clamped at zero so the reduction can never flip the cost's sign.
                var reduced = Math.Max(0, Math.Abs(total) - reduction);
                var signed = total < 0 ? -reduced : reduced;
                position.AveragePrice = signed / position.Quantity;
            }
        }

        // Recomputed from the final quantity and average, so it reflects every action applied.
        position.TotalCost = position.Quantity * position.AveragePrice;
    }

    private static decimal QuantityAt(Portfolio portfolio, Asset asset, DateTime date)
    {
        // Replays only transactions on or before the action's calendar day with the same cost
        // basis method, ignoring the time of day, to get the quantity held then.
        var upToDate = new Portfolio
        {
            CostBasisMethod = portfolio.CostBasisMethod,
            Transactions = new(portfolio.Transactions.Where(t => t.Date.Date <= date.Date))
        };

        return CostBasisEngineFactory.Create(upToDate).GetCurrentQuantity(upToDate, asset);
    }
}
