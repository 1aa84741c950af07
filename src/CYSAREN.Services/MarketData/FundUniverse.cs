using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Universo inicial de fondos / ETFs para el ranking: los fondos y ETFs más populares del mercado.
/// <see cref="Popular"/> expone el universo por defecto, formado por todas las listas por categoría.
/// </summary>
public static class FundUniverse
{
    /// <summary>
    /// Un constituyente del universo: ticker, nombre, gestora, categoría (estilo/sector) y divisa.
    /// </summary>
    public sealed record Constituent(string Ticker, string Name, string ManagingEntity, string Category, string Currency);

    /// <summary>
    /// Fondos de gestora americana muy conocidos y ampliamente comercializados, por su ticker en Yahoo.
    /// </summary>
    private static readonly List<Constituent> ClassicFunds =
    [
        new("VFIAX",   "Vanguard 500 Index Fund Admiral",            "Vanguard",                     "Renta variable EE.UU.",                         "USD"),
        new("VTSAX",   "Vanguard Total Stock Market Index Admiral",   "Vanguard",                     "Renta variable EE.UU.",                         "USD"),
        new("VTIAX",   "Vanguard Total International Stock Index Admiral", "Vanguard",               "Renta variable internacional",                  "USD"),
        new("VBTLX",   "Vanguard Total Bond Market Index Admiral",   "Vanguard",                     "Renta fija EE.UU.",                             "USD"),
        new("VIMAX",   "Vanguard Mid-Cap Index Admiral",             "Vanguard",                     "Renta variable EE.UU. (mid cap)",               "USD"),
        new("VSMAX",   "Vanguard Small-Cap Index Admiral",           "Vanguard",                     "Renta variable EE.UU. (small cap)",             "USD"),
        new("VGSLX",   "Vanguard Real Estate Index Admiral",         "Vanguard",                     "Inmobiliario (REIT)",                           "USD"),
        new("VEMAX",   "Vanguard Emerging Markets Stock Index Admiral", "Vanguard",                  "Renta variable emergente",                      "USD"),
        new("VWELX",   "Vanguard Wellington Fund",                   "Vanguard",                     "Mixto",                                         "USD"),
        new("VWINX",   "Vanguard Wellesley Income Fund",             "Vanguard",                     "Mixto conservador",                             "USD"),
        new("VGHCX",   "Vanguard Health Care Fund",                  "Vanguard",                     "Salud (sectorial)",                             "USD"),
        new("FXAIX",   "Fidelity 500 Index Fund",                    "Fidelity",                     "Renta variable EE.UU.",                         "USD"),
        new("FSKAX",   "Fidelity Total Market Index Fund",           "Fidelity",                     "Renta variable EE.UU.",                         "USD"),
        new("FZROX",   "Fidelity ZERO Total Market Index Fund",      "Fidelity",                     "Renta variable EE.UU.",                         "USD"),
        new("FCNTX",   "Fidelity Contrafund",                        "Fidelity",                     "Renta variable EE.UU. (growth)",                "USD"),
        new("FBGRX",   "Fidelity Blue Chip Growth Fund",             "Fidelity",                     "Renta variable EE.UU. (growth)",                "USD"),
        new("FDGRX",   "Fidelity Growth Company Fund",               "Fidelity",                     "Renta variable EE.UU. (growth)",                "USD"),
        new("SWPPX",   "Schwab S&P 500 Index Fund",                  "Charles Schwab",               "Renta variable EE.UU.",                         "USD"),
        new("SWTSX",   "Schwab Total Stock Market Index Fund",       "Charles Schwab",               "Renta variable EE.UU.",                         "USD"),
        new("AGTHX",   "American Funds Growth Fund of America",       "American Funds (Capital Group)", "Renta variable EE.UU. (growth)",              "USD"),
        new("ANWPX",   "American Funds New Perspective Fund",         "American Funds (Capital Group)", "Renta variable global",                     "USD"),
        new("PRGFX",   "T. Rowe Price Growth Stock Fund",            "T. Rowe Price",                "Renta variable EE.UU. (growth)",                "USD"),
        new("TRBCX",   "T. Rowe Price Blue Chip Growth Fund",         "T. Rowe Price",                "Renta variable EE.UU. (growth)",                "USD"),
        new("DODGX",   "Dodge & Cox Stock Fund",                     "Dodge & Cox",                  "Renta variable EE.UU. (value)",                 "USD"),
        new("PARNX",   "Parnassus Core Equity Fund",                 "Parnassus Investments",        "Renta variable EE.UU. (ESG)",                   "USD"),
        new("OAKMX",   "Oakmark Fund",                               "Oakmark Funds (Harris Associates)", "Renta variable EE.UU. (value)",            "USD")
    ];

    /// <summary>ETFs de renta variable amplia (EE.UU.).</summary>
    private static readonly List<Constituent> BroadUsEtfs =
    [
        new("SPY",  "SPDR S&P 500 ETF Trust",                 "State Street (SPDR)",  "Renta variable EE.UU.",                       "USD"),
        new("VOO",  "Vanguard S&P 500 ETF",                   "Vanguard",             "Renta variable EE.UU.",                       "USD"),
        new("IVV",  "iShares Core S&P 500 ETF",               "iShares (BlackRock)",  "Renta variable EE.UU.",                       "USD"),
        new("VTI",  "Vanguard Total Stock Market ETF",        "Vanguard",             "Renta variable EE.UU.",                       "USD"),
        new("QQQ",  "Invesco QQQ Trust (Nasdaq 100)",         "Invesco",              "Renta variable EE.UU. (tecnología)",           "USD"),
        new("DIA",  "SPDR Dow Jones Industrial Average ETF",   "State Street (SPDR)",  "Renta variable EE.UU.",                       "USD"),
        new("IWM",  "iShares Russell 2000 ETF",                "iShares (BlackRock)",  "Renta variable EE.UU. (small cap)",             "USD"),
        new("VUG",  "Vanguard Growth ETF",                    "Vanguard",             "Renta variable EE.UU. (growth)",              "USD"),
        new("VTV",  "Vanguard Value ETF",                     "Vanguard",             "Renta variable EE.UU. (value)",               "USD"),
        new("VYM",  "Vanguard High Dividend Yield ETF",         "Vanguard",             "Renta variable EE.UU. (dividendo)",             "USD"),
        new("SCHD", "Schwab US Dividend Equity ETF",           "Charles Schwab",       "Renta variable EE.UU. (dividendo)",             "USD")
    ];

    /// <summary>ETFs sectoriales de EE.UU. (Select Sector SPDRs).</summary>
    private static readonly List<Constituent> SectorEtfs =
    [
        new("XLK",  "Technology Select Sector SPDR Fund",         "State Street (SPDR)",  "Sectorial (tecnología)",                      "USD"),
        new("XLF",  "Financial Select Sector SPDR Fund",          "State Street (SPDR)",  "Sectorial (financiero)",                       "USD"),
        new("XLE",  "Energy Select Sector SPDR Fund",             "State Street (SPDR)",  "Sectorial (energía)",                          "USD"),
        new("XLV",  "Health Care Select Sector SPDR Fund",        "State Street (SPDR)",  "Sectorial (salud)",                            "USD"),
        new("XLY",  "Consumer Discretionary Select Sector SPDR Fund", "State Street (SPDR)", "Sectorial (consumo discrecional)",                  "USD"),
        new("XLP",  "Consumer Staples Select Sector SPDR Fund",   "State Street (SPDR)",  "Sectorial (consumo básico)",                    "USD"),
        new("XLI",  "Industrial Select Sector SPDR Fund",         "State Street (SPDR)",  "Sectorial (industria)",                         "USD"),
        new("XLB",  "Materials Select Sector SPDR Fund",          "State Street (SPDR)",  "Sectorial (materiales)",                        "USD"),
        new("XLU",  "Utilities Select Sector SPDR Fund",          "State Street (SPDR)",  "Sectorial (utilities)",                         "USD"),
        new("XLRE", "Real Estate Select Sector SPDR Fund",        "State Street (SPDR)",  "Sectorial (inmobiliario)",                      "USD"),
        new("XLC",  "Communication Services Select Sector SPDR Fund", "State Street (SPDR)", "Sectorial (comunicación)",                       "USD")
    ];

    /// <summary>ETFs de renta variable internacional e internacional emergente.</summary>
    private static readonly List<Constituent> InternationalEtfs =
    [
        new("EFA",  "iShares MSCI EAFE ETF",                  "iShares (BlackRock)",  "Renta variable internacional desarrollada",      "USD"),
        new("VEA",  "Vanguard FTSE Developed Markets ETF",    "Vanguard",             "Renta variable internacional desarrollada",      "USD"),
        new("VWO",  "Vanguard FTSE Emerging Markets ETF",     "Vanguard",             "Renta variable emergente",                      "USD"),
        new("EEM",  "iShares MSCI Emerging Markets ETF",      "iShares (BlackRock)",  "Renta variable emergente",                      "USD"),
        new("IEMG", "iShares Core MSCI Emerging Markets ETF", "iShares (BlackRock)",  "Renta variable emergente",                      "USD"),
        new("ACWI", "iShares MSCI ACWI ETF",                  "iShares (BlackRock)",  "Renta variable global",                         "USD")
    ];

    /// <summary>ETFs de renta fija (EE.UU. y high yield).</summary>
    private static readonly List<Constituent> BondEtfs =
    [
        new("AGG",  "iShares Core U.S. Aggregate Bond ETF",   "iShares (BlackRock)",  "Renta fija EE.UU.",                            "USD"),
        new("BND",  "Vanguard Total Bond Market ETF",         "Vanguard",             "Renta fija EE.UU.",                            "USD"),
        new("TLT",  "iShares 20+ Year Treasury Bond ETF",     "iShares (BlackRock)",  "Renta fija EE.UU. (largo plazo)",               "USD"),
        new("LQD",  "iShares iBoxx $ Investment Grade Corporate Bond ETF", "iShares (BlackRock)", "Renta fija corporativa", "USD"),
        new("HYG",  "iShares iBoxx $ High Yield Corporate Bond ETF",      "iShares (BlackRock)", "Renta fija high yield", "USD")
    ];

    /// <summary>ETFs de materias primas y bienes raíces.</summary>
    private static readonly List<Constituent> CommodityAndRealEstateEtfs =
    [
        new("GLD",  "SPDR Gold Shares",                       "State Street (SPDR)",  "Materias primas (oro)",                         "USD"),
        new("SLV",  "iShares Silver Trust",                   "iShares (BlackRock)",  "Materias primas (plata)",                       "USD"),
        new("VNQ",  "Vanguard Real Estate ETF",               "Vanguard",             "Inmobiliario (REIT)",                           "USD")
    ];

    /// <summary>
    /// ETFs UCITS europeos, por su ticker en Yahoo.
    /// </summary>
    private static readonly List<Constituent> UcitsEtfs =
    [
        new("VWCE.DE", "Vanguard FTSE All-World UCITS ETF (acum.)",      "Vanguard",             "Renta variable global",                       "EUR"),
        new("VWRL.AS", "Vanguard FTSE All-World UCITS ETF (dist.)",       "Vanguard",             "Renta variable global",                       "EUR"),
        new("VUSA.AS", "Vanguard S&P 500 UCITS ETF",                     "Vanguard",             "Renta variable EE.UU.",                        "EUR"),
        new("IWDA.AS", "iShares Core MSCI World UCITS ETF",              "iShares (BlackRock)",  "Renta variable global",                        "EUR"),
        new("EUNL.DE", "iShares Core MSCI World UCITS ETF",              "iShares (BlackRock)",  "Renta variable global",                        "EUR"),
        new("CSPX.AS", "iShares Core S&P 500 UCITS ETF (acum.)",          "iShares (BlackRock)",  "Renta variable EE.UU.",                        "EUR"),
        new("SXR8.DE", "iShares Core S&P 500 UCITS ETF (acum.)",          "iShares (BlackRock)",  "Renta variable EE.UU.",                        "EUR"),
        new("EXSA.DE", "iShares STOXX Europe 600 UCITS ETF",             "iShares (BlackRock)",  "Renta variable Europa",                        "EUR"),
        new("IUSN.DE", "iShares MSCI World Small Cap UCITS ETF",          "iShares (BlackRock)",  "Renta variable global (small cap)",             "EUR"),
        new("EMIM.AS", "iShares Core MSCI EM IMI UCITS ETF",              "iShares (BlackRock)",  "Renta variable emergente",                      "EUR"),
        new("AGGH.AS", "iShares Core Global Aggregate Bond UCITS ETF (EUR con cobertura)", "iShares (BlackRock)", "Renta fija global", "EUR"),
        new("VAGF.DE", "Vanguard Global Aggregate Bond UCITS ETF (EUR con cobertura)",    "Vanguard",             "Renta fija global", "EUR")
    ];

    /// <summary>Universo por defecto del ranking: fondos y ETFs más populares del mercado.</summary>
    public static readonly IReadOnlyList<Constituent> Popular =
        ClassicFunds
            .Concat(BroadUsEtfs)
            .Concat(SectorEtfs)
            .Concat(InternationalEtfs)
            .Concat(BondEtfs)
            .Concat(CommodityAndRealEstateEtfs)
            .Concat(UcitsEtfs)
            .ToList();

    /// <summary>Convierte el universo "Popular" a <see cref="Asset"/> para el motor de ranking.</summary>
    public static IReadOnlyList<Asset> ToAssets()
        => Popular.Select(c => new Asset
        {
            Ticker = c.Ticker,
            Name = c.Name,
            ManagingEntity = c.ManagingEntity,
            Sector = c.Category,
            Currency = c.Currency,
            Type = AssetType.ETF
        }).ToList();
}
