/*
 * Fills a portfolio position from the portfolio's transactions: a cost-basis engine supplies
 * quantity and average cost, total cost is their product, dividends sum the asset's net dividend
 * amounts, and the price comes from the asset or its latest priced transaction. An engine passed
 * to the constructor is reused; otherwise one is created from the portfolio on each Build call.
 */
using CYSAREN.Core.CostBasis;
using CYSAREN.Core.Interfaces;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Builders;

public sealed class PositionBuilder : IPositionBuilder
{
    private readonly ICostBasisEngine _engine;

    public PositionBuilder()
    {
    }

    public PositionBuilder(ICostBasisEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
    }

    public void Build(Portfolio portfolio, PortfolioPosition position)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(position);
        ArgumentNullException.ThrowIfNull(position.Asset);

        ICostBasisEngine engine = _engine ?? CostBasisEngineFactory.Create(portfolio);

        Asset asset = position.Asset;
        decimal quantity = engine.GetCurrentQuantity(portfolio, asset);

        position.Quantity = quantity;
        decimal averagePrice = 0m;
        // Average cost is only requested while a quantity is held, and a negative average is
        // clamped to zero.
        if (quantity != 0m)
        {
            averagePrice = engine.GetAverageCost(portfolio, asset);
            if (averagePrice < 0m) averagePrice = 0m;
        }

        position.AveragePrice = averagePrice;
        position.TotalCost = quantity * averagePrice;
        position.Dividends = portfolio.Transactions
            .Where(t => t.Asset is not null && t.Asset.Id == asset.Id && t.Type == TransactionType.Dividend)
            .Sum(t => t.DividendNet);
        position.CurrentPrice = GetCurrentPrice(portfolio, asset);
    }

    /// <summary>
    /// Prefers the asset's last price, else the price of the newest positive-priced transaction by
    /// date then id, else 0.
    /// </summary>
    private static decimal GetCurrentPrice(Portfolio portfolio, Asset asset)
    {
        if (asset.LastPrice > 0m)
        {
            return asset.LastPrice;
        }

        decimal last = portfolio.Transactions
            .Where(t => t.Asset is not null && t.Asset.Id == asset.Id && t.Price > 0m)
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => t.Id)
            .Select(t => t.Price)
            .FirstOrDefault();

        return last > 0m ? last : 0m;
    }
}
