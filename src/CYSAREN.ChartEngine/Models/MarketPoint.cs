/*
 * An immutable position in market terms: a candle index and a decimal price.
 */
namespace CYSAREN.ChartEngine.Models;

public readonly struct MarketPoint
{
    public int CandleIndex { get; }

    public decimal Price { get; }

    public MarketPoint(
        int candleIndex,
        decimal price)
    {
        CandleIndex = candleIndex;
        Price = price;
    }
}
