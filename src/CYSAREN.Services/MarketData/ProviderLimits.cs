namespace CYSAREN.Services.MarketData;

/// <summary>Cuota de peticiones de un proveedor; 0 = sin límite en esa ventana.</summary>
public sealed class ProviderLimits
{
    /// <summary>
    /// Only values above zero limit requests. Zero or negative means no limit in that window.
    /// </summary>
    public int RequestsPerMinute { get; init; }
    public int RequestsPerDay { get; init; }
}
