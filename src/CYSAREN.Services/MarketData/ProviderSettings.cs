namespace CYSAREN.Services.MarketData;

/// <summary>Cuota de peticiones de un proveedor de datos de mercado (la recogida colectiva de StoredPriceService usa Yahoo).</summary>
public static class ProviderSettings
{
    /// <summary>
    /// The name must match exactly, including case. Any other provider gets zero limits, which
    /// means unlimited.
    /// </summary>
    public static ProviderLimits GetLimits(string providerName) => providerName switch
    {
        "Yahoo Finance" => new() { RequestsPerMinute = 60, RequestsPerDay = 2000 },
        _ => new()
    };
}
