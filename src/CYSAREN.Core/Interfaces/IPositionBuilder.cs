using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Interfaces;

/// <summary>
/// Position Builder - rebuilds materialized values from transactions
/// </summary>
public interface IPositionBuilder
{
    /// <summary>
    /// Returns no value, so its effect shows only through side effects.
    /// </summary>
    void Build(Portfolio portfolio, PortfolioPosition position);
}
