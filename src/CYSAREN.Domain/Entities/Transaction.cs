using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Entities;

/// <summary>
/// One movement in a portfolio. Asset may be null, so readers must check it before use.
/// </summary>
public sealed class Transaction
{
    /// <summary>
    /// A new id is made on construction, so two transactions built apart never share one by
    /// default.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Asset? Asset { get; set; }
    public TransactionType Type { get; set; }
    public DateTime Date { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal ExchangeRate { get; set; } = 1m;
    public string Currency { get; set; } = "EUR";
    public string PortfolioCurrency { get; set; } = "EUR";
    public string Broker { get; set; } = string.Empty;
    public string Account { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;

    public decimal Commission { get; set; }
    public decimal MarketFees { get; set; }
    public decimal CurrencyExchangeFee { get; set; }
    public decimal OtherFees { get; set; }
    public decimal Taxes { get; set; }
    public decimal TobinTax { get; set; }

    public decimal GrossDividend { get; set; }
    public decimal WithholdingTax { get; set; }
    public decimal WithholdingTaxOrigin { get; set; }

    // Neto cobrado: bruto menos retención en destino (WithholdingTax) y en origen, como el informe y el Modelo 100.
    public decimal DividendNet => GrossDividend - WithholdingTax - WithholdingTaxOrigin;

    /// <summary>
    /// Quantity times price in the trade currency, before any costs.
    /// </summary>
    public decimal GrossAmount => Quantity * Price;

    // Mismas reglas que CostCalculator: costes de la operación y conversión a la divisa de la cartera.
    public decimal TotalCosts => Commission + MarketFees + CurrencyExchangeFee + OtherFees + Taxes + TobinTax;

    /// <summary>
    /// A rate of zero or below is treated as 1. Example: 10 x 5 plus 2 in costs at rate 1.1 gives
    /// 57.2.
    /// </summary>
    public decimal TotalAmountPortfolioCurrency => (GrossAmount + TotalCosts) * (ExchangeRate > 0 ? ExchangeRate : 1m);
}
