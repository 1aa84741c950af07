/*
 * Immutable data models for an AI-generated report on one asset and for a separate dividend-only
 * report. AssetAiAnalysis gathers indicator objects, news items, a price series and an optional
 * embedded AssetDividendAnalysis. The dividend report in turn nests history entries, a
 * next-payment record and a consensus range. Every property is init-only, so an instance is fully
 * set when it is created.
 */
using System.Text.Json;
using CYSAREN.Domain;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AiServices;

/// Informe IA sobre un activo: valoración fundamental, momento operativo
/// (técnico + paranoia comprador) y noticias recientes. No es asesoramiento
/// financiero — va a la carta del analista de cada posición.
public sealed class AssetAiAnalysis
{
    /// <summary>
    /// A const belongs to the type rather than to any instance, so every report shows the same text
    /// and it is not one of the object's properties.
    /// </summary>
    public const string Disclaimer =
        "Análisis generado automáticamente por IA a partir de datos públicos y de " +
        "la cartera. No constituye asesoramiento financiero personalizado ni una " +
        "recomendación de inversión en el sentido de la normativa MiFID — contrástalo " +
        "antes de tomar cualquier decisión.";

    /// <summary>
    /// Text defaults to empty strings and lists default to empty lists, so a partly filled report
    /// still has no null text or collections.
    /// </summary>
    public string Ticker { get; init; } = "";
    public string Recommendation { get; init; } = "";
    public string TechnicalSummary { get; init; } = "";
    public string FundamentalSummary { get; init; } = "";
    public List<AssetNewsItem> News { get; init; } = new();

    /// <summary>
    /// Each nullable section stays null when the report does not include it.
    /// </summary>
    public AssetTechnicalIndicators? TechnicalIndicators { get; init; }
    public AssetParanoiaIndicator? Paranoia { get; init; }
    public AssetAnalystConsensus? AnalystConsensus { get; init; }
    public AssetDividendData? DividendData { get; init; }
    public AssetFinancialHighlights? FinancialHighlights { get; init; }

    /// <summary>
    /// This is a complete dividend report embedded in the asset report, with its own
    /// GeneratedAtUtc, so the two timestamps can differ.
    /// </summary>
    public AssetDividendAnalysis? CachedDividendAiAnalysis { get; init; }

    public string? AiFinancialHighlightsSummary { get; init; }

    public string? AiAnalystConsensusSummary { get; init; }
    public AssetPerformance? Performance { get; init; }

    public List<TechnicalSeriesPoint> PriceSeries { get; init; } = new();
    /// <summary>
    /// If no value is set in the initializer, this stays DateTime.MinValue.
    /// </summary>
    public DateTime GeneratedAtUtc { get; init; }

    public string Rationale { get; init; } = "";
}

public sealed class AssetNewsItem
{
    /// <summary>
    /// The date is an optional string, while the text is never null.
    /// </summary>
    public string? Date { get; init; }
    public string Text { get; init; } = "";
}

public sealed class AssetDividendHistoryEntry
{
    public string Date { get; init; } = "";
    /// <summary>
    /// An entry can carry a date and a note without any amount.
    /// </summary>
    public decimal? Amount { get; init; }
    public string Note { get; init; } = "";
}

public sealed class AssetNextDividend
{
    public string? Date { get; init; }
    public decimal? Amount { get; init; }
    /// <summary>
    /// True marks the date and amount as estimates.
    /// </summary>
    public bool Estimated { get; init; }
}

/// Consenso de dividendos futuros: rango estimado (bajo/alto) para un periodo,
/// con su origen.
public sealed class AssetDividendConsensusEstimate
{
    /// <summary>
    /// Either bound may be null on its own, which leaves the range open on one side.
    /// </summary>
    public decimal? Low { get; init; }
    public decimal? High { get; init; }
    public string? Period { get; init; }
    public string? Source { get; init; }
}

/// Dictamen específico de dividendos de una empresa: cuándo paga, cuánto,
/// con qué regularidad, y las noticias que importen para su próximo pago.
public sealed class AssetDividendAnalysis
{
    public const string Disclaimer =
        "Información generada automáticamente por IA a partir de datos públicos. Los " +
        "importes y fechas de dividendos futuros son estimaciones o anuncios sujetos " +
        "a cambio — confírmalos en la web oficial de la empresa antes de tomar decisiones.";

    public string Ticker { get; init; } = "";
    public string CompanyName { get; init; } = "";
    /// <summary>
    /// Both flags are set independently, and nothing in this type ties them to the contents of
    /// History.
    /// </summary>
    public bool HasData { get; init; }
    public bool HistoryVerified { get; init; }
    public List<AssetDividendHistoryEntry> History { get; init; } = new();
    public AssetNextDividend? NextDividend { get; init; }
    public string? PaymentPattern { get; init; }
    public AssetDividendConsensusEstimate? ConsensusEstimate { get; init; }
    /// <summary>
    /// Unlike AssetNewsItem, these are plain strings with no separate date.
    /// </summary>
    public List<string> News { get; init; } = new();
    public string Summary { get; init; } = "";
    public DateTime GeneratedAtUtc { get; init; }
}
