/*
 * Records one corporate event on an asset, such as a split, a rights issue or a capital return, as
 * raw quantities and amounts, and derives the net cash and the taxable gain of a rights sale from
 * them. Amounts are in the action's own currency; the PortfolioCurrency properties multiply by the
 * exchange rate. Ratio and ExchangeRate start at 1, a neutral factor, rather than 0.
 */
using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Entities;

public sealed class CorporateAction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Asset? Asset { get; set; }
    public DateTime Date { get; set; }
    public CorporateActionType Type { get; set; }
    public decimal Ratio { get; set; } = 1m;
    public string Currency { get; set; } = string.Empty;
    public decimal ExchangeRate { get; set; } = 1m;

    public decimal QuantityBefore { get; set; }
    public decimal QuantityAfter { get; set; }
    public decimal FractionalQuantity { get; set; }
    public decimal SettlementPrice { get; set; }
    public decimal CashSettlement { get; set; }
    public decimal CostBasisReduction { get; set; }
    public decimal CapitalReturnAmount { get; set; }

    public decimal RightsAssigned { get; set; }
    public decimal RightsPurchased { get; set; }
    public decimal RightsSold { get; set; }
    public decimal RightsExercised { get; set; }
    public decimal RightsExpired { get; set; }
    public decimal RightsPurchasePrice { get; set; }
    public decimal RightsPurchaseAmount { get; set; }
    public decimal RightsPurchaseCommission { get; set; }
    public decimal RightsPurchaseTaxes { get; set; }
    public decimal RightsSaleAmount { get; set; }
    public decimal RightsCommission { get; set; }
    public decimal RightsTaxes { get; set; }
    public decimal NewShares { get; set; }
    public decimal SubscriptionPrice { get; set; }
    public decimal SubscriptionAmount { get; set; }

    /// <summary>
    /// Falls back to 1 when the rate is zero or negative, so an unset or bad rate cannot zero every
    /// converted amount or flip its sign.
    /// </summary>
    private decimal Rate => ExchangeRate > 0 ? ExchangeRate : 1m;

    public bool HasRights => RightsAssigned > 0 || RightsPurchased > 0;

    public bool HasRightsSale => RightsSold > 0;

    public decimal NetRightsSale => RightsSaleAmount - RightsCommission - RightsTaxes;

    public decimal TotalRightsPurchaseCost => RightsPurchaseAmount + RightsPurchaseCommission + RightsPurchaseTaxes;

    // Caja neta de la operación: cobros (venta de derechos, picos liquidados, devolución) menos pagos (compra de derechos, suscripción).
    public decimal NetCorporateActionCash =>
        NetRightsSale + CashSettlement + CapitalReturnAmount - TotalRightsPurchaseCost - SubscriptionAmount;

    public decimal CostBasisReductionPortfolioCurrency => CostBasisReduction * Rate;

    // Derechos asignados: coste fiscal cero. Si se venden más que los asignados, los comprados restan su coste proporcional.
    public decimal RightsSaleTaxableGain
    {
        get
        {
            // Rights sold beyond those assigned count as purchased ones. For example, 100 assigned
            // and 30 purchased for a total cost of 60, with 120 sold: 20 come from purchased
            // rights, so the cost is 60·20/30 = 40 and the gain is NetRightsSale − 40. Min caps
            // the share at RightsPurchased, so overselling never charges more than the whole
            // purchase cost. The RightsPurchased > 0 test avoids a division by zero.
            var soldFromPurchased = Math.Max(0m, RightsSold - RightsAssigned);
            var purchaseCost = RightsPurchased > 0
                ? TotalRightsPurchaseCost * Math.Min(soldFromPurchased, RightsPurchased) / RightsPurchased
                : 0m;
            return NetRightsSale - purchaseCost;
        }
    }

    public decimal RightsSaleTaxableGainPortfolioCurrency => RightsSaleTaxableGain * Rate;
}
