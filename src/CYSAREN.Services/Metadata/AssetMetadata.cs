namespace CYSAREN.Services.Metadata;

/// <summary>Identificación de un activo según un proveedor de metadatos (p. ej. OpenFIGI).</summary>
public sealed class AssetMetadata
{
    /// <summary>
    /// Every instance built by ParseEntry has Success true; failures come back as null instead.
    /// </summary>
    public bool Success { get; init; }
    public string Provider { get; init; } = string.Empty;
    public string Ticker { get; init; } = string.Empty;
    public string CompanyName { get; init; } = string.Empty;
    public string ExchangeName { get; init; } = string.Empty;
    public string Isin { get; init; } = string.Empty;
    public DateTime LastUpdate { get; init; }
}
