/*
 * Creates one PositionBuilder and one PortfolioEngine built on it when the class initializes, and
 * returns those same instances to every caller.
 */
using CYSAREN.Core.Builders;
using CYSAREN.Core.Engines;
using CYSAREN.Core.Interfaces;

namespace CYSAREN.Core.Factory;

public static class CoreFactory
{
    private static readonly IPositionBuilder _positionBuilder = new PositionBuilder();
    /// <summary>
    /// Static initializers run in text order, so _positionBuilder must stay above this line or the
    /// constructor receives null and throws.
    /// </summary>
    private static readonly IPortfolioEngine _portfolioEngine = new PortfolioEngine(_positionBuilder);

    public static IPositionBuilder PositionBuilder => _positionBuilder;

    public static IPortfolioEngine PortfolioEngine => _portfolioEngine;
}
