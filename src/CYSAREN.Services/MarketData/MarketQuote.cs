namespace CYSAREN.Services.MarketData;

/// <summary>
/// Cotización de un activo tal como la devuelve un proveedor de datos de mercado.
/// Success = false indica que el proveedor no pudo dar precio (ver ErrorCode / ErrorMessage).
/// </summary>
public sealed class MarketQuote
{
    public bool Success { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string Ticker { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public string? Market { get; set; }
    public string? Currency { get; set; }
    public string? Country { get; set; }
    public string? Isin { get; set; }
    /// <summary>
    /// Price fields are null when the provider gave none. MarketDataService only accepts a quote
    /// with Success and LastPrice above zero.
    /// </summary>
    public decimal? LastPrice { get; set; }
    public decimal? PreviousClose { get; set; }
    public decimal? Change { get; set; }
    public decimal? ChangePercent { get; set; }
    public long? Volume { get; set; }
    public DateTime? QuoteTime { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Error quotes carry no price. providerKey becomes Provider.
    /// </summary>
    public static MarketQuote CreateError(string providerKey, string code, string message) => new()
    {
        Success = false,
        Provider = providerKey,
        ErrorCode = code,
        ErrorMessage = message
    };
}
