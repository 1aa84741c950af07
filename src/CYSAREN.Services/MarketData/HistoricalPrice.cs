namespace CYSAREN.Services.MarketData;

/// <summary>Sesión diaria de un histórico de precios.</summary>
public sealed class HistoricalPrice
{
    public DateTime Date { get; init; }
    /// <summary>
    /// Always positive when built by HistoricalMarketDataService. High, Low and Volume are null
    /// when the response had no usable number.
    /// </summary>
    public decimal Close { get; init; }
    public decimal? High { get; init; }
    public decimal? Low { get; init; }
    public long? Volume { get; init; }
}
