/*
 * Picks the cost basis engine from the portfolio's CostBasisMethod: Fifo gets a FifoEngine, and
 * any other value gets an AverageCostEngine, new on each call.
 */
using CYSAREN.Core.Interfaces;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.CostBasis;

public static class CostBasisEngineFactory
{
    public static ICostBasisEngine Create(Portfolio portfolio)
    {
        return portfolio.CostBasisMethod switch
        {
            CostBasisMethod.Fifo => new FifoEngine(),
            _ => new AverageCostEngine()
        };
    }
}
