/*
 * Holds chart rows pairing a date and closing price with optional indicator values, a Paranoia
 * value with its filter and signal, and optional return figures over fixed windows; the three
 * classes carry data only, are sealed, and take their values once through init accessors, with no
 * logic linking them.
 */
namespace CYSAREN.Services.MarketData;

/// <summary>Series row of price and indicator values for a chart.</summary>
public sealed class TechnicalSeriesPoint
{
    public DateTime Date { get; init; }
    public decimal Close { get; init; }
    /// <summary>
    /// The indicator, volume and band values are nullable, so a point can carry a close without any
    /// of them.
    /// </summary>
    public decimal? Sma20 { get; init; }
    public decimal? Sma50 { get; init; }
    public decimal? Rsi14 { get; init; }
    public long? Volume { get; init; }
    public decimal? MacdLine { get; init; }
    public decimal? MacdSignal { get; init; }
    public decimal? Paranoia { get; init; }
    public decimal? ParanoiaFilter { get; init; }
    public decimal? ParanoiaBandSup { get; init; }
    public decimal? ParanoiaBandInf { get; init; }
    public decimal? ParanoiaBandSupExt { get; init; }
    public decimal? ParanoiaBandInfExt { get; init; }
}

/// <summary>Paranoia value, its filter and the resulting signal.</summary>
public sealed class AssetParanoiaIndicator
{
    public decimal Value { get; init; }
    public decimal Filter { get; init; }
    /// <summary>
    /// Reads "Neutral" when the initializer leaves Signal unset.
    /// </summary>
    public string Signal { get; init; } = "Neutral";
}

/// <summary>Historical accumulation returns over common market windows.</summary>
public sealed class AssetPerformance
{
    /// <summary>
    /// Every return is nullable, so an unset window stays null rather than reading as zero.
    /// </summary>
    public decimal? Return1W { get; init; }
    public decimal? Return1M { get; init; }
    public decimal? Return3M { get; init; }
    public decimal? Return6M { get; init; }
    public decimal? ReturnYtd { get; init; }
    public decimal? Return1Y { get; init; }
}
