namespace CYSAREN.Services.MarketData;

/// <summary>Cuotas de los planes gratuitos de cada proveedor de datos de mercado.</summary>
public static class ProviderSettings
{
    public static ProviderLimits GetLimits(string providerName) => providerName switch
    {
        "Yahoo Finance" => new() { RequestsPerMinute = 60, RequestsPerDay = 2000 },
        "TwelveData" => new() { RequestsPerMinute = 8, RequestsPerDay = 800 },
        "Finnhub" => new() { RequestsPerMinute = 60 },
        "Alpha Vantage" => new() { RequestsPerMinute = 5, RequestsPerDay = 25 },
        "EOD Historical Data" => new() { RequestsPerDay = 20 },
        _ => new()
    };
}
