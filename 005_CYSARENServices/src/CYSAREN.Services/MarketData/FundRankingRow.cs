namespace CYSAREN.Services.MarketData;

/// <summary>Fila de ranking de un fondo/plan por rentabilidad (actuales frente a históricos).</summary>
public sealed class FundRankingRow
{
    public string Ticker { get; init; } = "";
    public string Name { get; init; } = "";
    public string Sector { get; init; } = "";
    public string ManagingEntity { get; init; } = "";
    public decimal? ReturnYtd { get; init; }
    public decimal? Return6M { get; init; }
    public decimal? Return1Y { get; init; }
    public decimal? ReturnFull { get; init; }
}
