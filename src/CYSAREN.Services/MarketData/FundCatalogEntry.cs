using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Una entrada del catálogo ampliado de fondos de inversión.
/// </summary>
public sealed class FundCatalogEntry
{
    /// <summary>
    /// These JSON names are snake_case. A C# property can be renamed, but its JsonPropertyName must
    /// stay as it is to keep reading the stored catalog.
    /// </summary>
    [JsonPropertyName("ticker")] public string Ticker { get; set; } = "";
    /// <summary>
    /// When this is blank, HistoryTicker falls back to Ticker for downloading and valuation.
    /// </summary>
    [JsonPropertyName("data_ticker")] public string DataTicker { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("managing_entity")] public string ManagingEntity { get; set; } = "";
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    [JsonPropertyName("isin")] public string Isin { get; set; } = "";
    /// <summary>
    /// Absent in the JSON means "fund".
    /// </summary>
    [JsonPropertyName("fund_type")] public string FundType { get; set; } = "fund";
    /// <summary>Estado de la entrada, por defecto "pending".</summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "pending";
    /// <summary>Cuántas veces se ha seleccionado este fondo.</summary>
    [JsonPropertyName("times_selected")] public int TimesSelected { get; set; }
    /// <summary>Fecha en que la entrada apareció por primera vez en el catálogo.</summary>
    [JsonPropertyName("first_seen")] public DateTime? FirstSeen { get; set; }
    /// <summary>Último precio (cierre/NAV) del fondo.</summary>
    [JsonPropertyName("last_price")] public decimal? LastPrice { get; set; }
    /// <summary>Rentabilidad desde el inicio del año natural (1 de enero del año en curso).</summary>
    [JsonPropertyName("return_ytd")] public decimal? ReturnYtd { get; set; }
    /// <summary>Rentabilidad de los últimos 6 meses.</summary>
    [JsonPropertyName("return_6m")] public decimal? Return6M { get; set; }
    /// <summary>Rentabilidad de los últimos 12 meses.</summary>
    [JsonPropertyName("return_1y")] public decimal? Return1Y { get; set; }
    /// <summary>Rentabilidad sobre el periodo de datos disponible.</summary>
    [JsonPropertyName("return_full")] public decimal? ReturnFull { get; set; }
    /// <summary>Fecha UTC del último refresco del rendimiento y los precios de este fondo.</summary>
    [JsonPropertyName("refreshed_at")] public DateTime? RefreshedAt { get; set; }

    /// <summary>
    /// Ticker usado para descargar/valorar la cartera: <see cref="DataTicker"/>
    /// si está informado, si no <see cref="Ticker"/>.
    /// </summary>
    public string HistoryTicker =>
        !string.IsNullOrWhiteSpace(DataTicker) ? DataTicker : Ticker;

    /// <summary>
    /// Fabrica el <see cref="Asset"/> que se le pasa a Portfolio para anclar
    /// la metadata que el proveedor de market data nunca puede devolver.
    /// </summary>
    public Asset ToAsset() => new()
    {
        Ticker = HistoryTicker,
        Name = string.IsNullOrWhiteSpace(Name) ? Ticker : Name,
        ManagingEntity = ManagingEntity,
        Sector = Category,
        Currency = Currency,
        Type = AssetType.ETF
    };

    /// <summary>
    /// Uses the display Ticker, not HistoryTicker as ToAsset does. A blank category or entity shows
    /// as "—", and the returns are copied as-is, with null staying null.
    /// </summary>
    public FundRankingRow ToRankingRow() => new()
    {
        Ticker = Ticker,
        Name = string.IsNullOrWhiteSpace(Name) ? Ticker : Name,
        Sector = string.IsNullOrWhiteSpace(Category) ? "—" : Category,
        ManagingEntity = string.IsNullOrWhiteSpace(ManagingEntity) ? "—" : ManagingEntity,
        ReturnYtd = ReturnYtd,
        Return6M = Return6M,
        Return1Y = Return1Y,
        ReturnFull = ReturnFull
    };
}

/// <summary>
/// Resultado desglosado del ranking de rentabilidad: agrupa aparte los fondos
/// del catálogo curado y los del catálogo ampliado, incluyendo si el catálogo
/// ampliado está disponible.
/// </summary>
public sealed class FundMarketRankingResult
{
    public int CuratedTotal { get; init; }
    public int CuratedWithHistory { get; init; }
    public int CatalogTotal { get; init; }
    public int CatalogWithHistory { get; init; }
    public bool CatalogAvailable { get; init; }
    /// <summary>
    /// Computed on every read, so it always equals the two stored counts combined.
    /// </summary>
    public int Total => CuratedTotal + CatalogTotal;
    /// <summary>
    /// Like Total, the sum of the curated and catalog counts that have history.
    /// </summary>
    public int WithHistory => CuratedWithHistory + CatalogWithHistory;
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check unless it is set
    /// to null.
    /// </summary>
    public List<FundRankingRow> Rows { get; init; } = [];
}
