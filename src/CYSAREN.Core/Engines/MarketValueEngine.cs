/*
 * Copies each position's asset LastPrice into CurrentPrice; no value or profit is calculated here.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Engines;

public sealed class MarketValueEngine
{
    public void Calculate(Portfolio portfolio)
    {
        foreach (var position in portfolio.Positions)
        {
            position.CurrentPrice = position.Asset.LastPrice;
        }
    }
}
