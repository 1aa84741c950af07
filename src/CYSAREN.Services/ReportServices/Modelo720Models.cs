using CYSAREN.Domain.Entities;
using System.Collections.Generic;
using System.Linq;

namespace CYSAREN.Services.ReportServices;

/// <summary>
/// Posición de inversión extranjera custodiada en un broker a fecha del ejercicio.
/// </summary>
public sealed class Modelo720BrokerAsset
{
    public string BrokerName { get; set; } = "";
    public Broker Broker { get; set; } = null!;
    public Asset Asset { get; set; } = null!;
    public decimal Quantity { get; set; }
    public decimal ClosingPrice { get; set; }

    /// <summary>Valor de mercado (cantidad por precio de cierre).</summary>
    public decimal MarketValue => Quantity * ClosingPrice;
}

/// <summary>
/// Borrador del Modelo 720: posiciones en brokers, cuentas en entidades financieras
/// extranjeras e inmuebles situados en el extranjero.
/// </summary>
public sealed class Modelo720Result
{
    public List<Modelo720BrokerAsset> Positions { get; set; } = new();

    /// <summary>Brokers sin país conocido, cuyas posiciones no pueden asignarse a un país en el Modelo 720.</summary>
    public List<string> BrokersWithUnknownCountry { get; set; } = new();

    /// <summary>
    /// Only broker positions are counted here. Bank accounts and real estate have their own totals
    /// from ValueEur. Empty lists give totals of zero.
    /// </summary>
    public decimal TotalValue => Positions.Sum(p => p.MarketValue);

    /// <summary>Cuentas en entidades financieras extranjeras.</summary>
    public List<ForeignAssetManualEntry> BankAccounts { get; set; } = new();

    /// <summary>Total de la categoría 1: cuentas en entidades financieras extranjeras.</summary>
    public decimal TotalCategory1 => BankAccounts.Sum(e => e.ValueEur);

    /// <summary>Inmuebles situados en el extranjero.</summary>
    public List<ForeignAssetManualEntry> RealEstate { get; set; } = new();

    /// <summary>Total de la categoría 3: inmuebles situados en el extranjero.</summary>
    public decimal TotalCategory3 => RealEstate.Sum(e => e.ValueEur);
}
