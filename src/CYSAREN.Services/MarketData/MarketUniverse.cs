namespace CYSAREN.Services.MarketData;

/// <summary>
/// Universo de acciones de referencia por mercado, por su ticker en Yahoo. <see cref="AllMarkets"/>
/// reúne todos los mercados: es la lista que se cotiza para la tabla colectiva de precios y cuyos
/// fundamentales se refrescan.
/// </summary>
public static class MarketUniverse
{
    /// <summary>Un valor del universo: ticker, nombre y mercado.</summary>
    public sealed record Constituent(string Ticker, string Name, string Market);

    /// <summary>Mayores compañías cotizadas en EE.UU.</summary>
    private static readonly List<Constituent> UnitedStates =
    [
        new("AAPL",  "Apple Inc.",             "NASDAQ"),
        new("MSFT",  "Microsoft Corporation",  "NASDAQ"),
        new("NVDA",  "NVIDIA Corporation",     "NASDAQ"),
        new("AMZN",  "Amazon.com Inc.",        "NASDAQ"),
        new("GOOGL", "Alphabet Inc.",          "NASDAQ"),
        new("META",  "Meta Platforms Inc.",    "NASDAQ")
    ];

    /// <summary>Mayores valores del IBEX 35 (Bolsa de Madrid).</summary>
    private static readonly List<Constituent> Spain =
    [
        new("SAN.MC",  "Banco Santander S.A.",  "BME"),
        new("BBVA.MC", "Banco Bilbao Vizcaya Argentaria S.A.", "BME"),
        new("ITX.MC",  "Industria de Diseño Textil S.A.", "BME"),
        new("IBE.MC",  "Iberdrola S.A.",        "BME"),
        new("TEF.MC",  "Telefónica S.A.",       "BME"),
        new("REP.MC",  "Repsol S.A.",           "BME")
    ];

    /// <summary>Todos los mercados del universo.</summary>
    public static readonly IReadOnlyList<Constituent> AllMarkets =
        UnitedStates
            .Concat(Spain)
            .ToList();
}
