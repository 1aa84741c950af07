namespace CYSAREN.Services.MarketData;

/// <summary>
/// Investor-facing indicator table with its overall signal and the
/// buy, neutral and sell tallies.
/// </summary>
public sealed class AssetTechnicalIndicators
{
    public string OverallSignal { get; init; } = "Neutral";
    public int BuyCount { get; init; }
    public int NeutralCount { get; init; }
    public int SellCount { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it directly.
    /// </summary>
    public List<string> Rows { get; init; } = new();
}
