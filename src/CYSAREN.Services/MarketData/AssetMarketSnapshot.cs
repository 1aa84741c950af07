using System;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Recomendación y objetivo de precio de los analistas sobre un activo.
/// </summary>
public sealed class AssetAnalystConsensus
{
    public string? RecommendationKey { get; init; }
    public decimal? RecommendationMean { get; init; }
    public int? NumberOfAnalystOpinions { get; init; }

    public decimal? TargetMeanPrice { get; init; }
    public decimal? TargetHighPrice { get; init; }
    public decimal? TargetLowPrice { get; init; }
    public int StrongBuy { get; init; }
    public int Buy { get; init; }
    public int Hold { get; init; }
    public int Sell { get; init; }
    public int StrongSell { get; init; }

    /// <summary>
    /// This is computed from the five counts and is independent of NumberOfAnalystOpinions, which a
    /// producer sets separately.
    /// </summary>
    public int TotalAnalysts =>
        StrongBuy + Buy + Hold + Sell + StrongSell;

    /// <summary>
    /// Keys must match these exact camelCase strings; null or any other value shows "Sin datos".
    /// </summary>
    public string SpanishLabel => RecommendationKey switch
    {
        "strongBuy" => "Compra fuerte",
        "buy" => "Compra",
        "hold" => "Mantener",
        "sell" => "Venta",
        "strongSell" => "Venta fuerte",
        _ => "Sin datos"
    };
}

/// <summary>
/// Datos de dividendos de un activo.
/// </summary>
public sealed class AssetDividendData
{
    public decimal? DividendYield { get; init; }
    public decimal? DividendRate { get; init; }
    public decimal? PayoutRatio { get; init; }
    public DateTime? ExDividendDate { get; init; }

    /// <summary>
    /// PayoutRatio and ExDividendDate are ignored here, so a record with only a date counts as
    /// having no data.
    /// </summary>
    public bool HasData =>
        DividendYield.HasValue || DividendRate.HasValue;
}

/// <summary>
/// Métricas financieras principales de un activo.
/// </summary>
public sealed class AssetFinancialHighlights
{
    public decimal? MarketCap { get; init; }
    public decimal? TrailingPE { get; init; }
    public decimal? ForwardPE { get; init; }
    public decimal? PriceToBook { get; init; }
    public decimal? Beta { get; init; }
    public decimal? ProfitMargin { get; init; }
    public decimal? ReturnOnEquity { get; init; }
    public decimal? RevenueGrowth { get; init; }
    public decimal? DebtToEquity { get; init; }
    public decimal? Ebitda { get; init; }
    public decimal? FreeCashflow { get; init; }
    public decimal? FiftyTwoWeekHigh { get; init; }
    public decimal? FiftyTwoWeekLow { get; init; }

    /// <summary>
    /// Only these three metrics decide HasData. A record holding just Beta, margins or 52-week
    /// values counts as empty.
    /// </summary>
    public bool HasData =>
        MarketCap.HasValue || TrailingPE.HasValue || Ebitda.HasValue;
}

/// <summary>
/// Paquete de datos de mercado adicionales de un activo que un
/// <see cref="IMarketDataProvider"/> puede aportar (consenso de analistas,
/// dividendos, métricas financieras). Los campos opcionales valen null
/// cuando el proveedor no dispone de ese dato.
/// </summary>
public sealed class AssetMarketSnapshot
{
    public AssetAnalystConsensus? Consensus { get; init; }

    public AssetDividendData? Dividends { get; init; }

    public AssetFinancialHighlights? Financials { get; init; }
}
