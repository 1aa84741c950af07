/*
 * Works out share counts after a ratio-based corporate action. Calculate multiplies the holding by
 * the ratio, keeps the fractional remainder apart, truncates the holding to whole shares, and
 * prices the remainder when a settlement price is set. The smaller methods are the steps Calculate
 * chains together.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Domain.Services;

public static class CorporateActionCalculator
{
    public static decimal CalculateQuantityAfter(
        decimal quantityBefore,
        decimal ratio)
    {
        if (ratio <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ratio),
                "El ratio debe ser mayor que cero.");
        }

        return quantityBefore * ratio;
    }

    public static decimal CalculateFractionalQuantity(
        decimal quantityAfter)
    {
        // The fraction is taken from the absolute value, so it is never negative. For example,
        // -2.3 gives 0.3.
        var absoluteQuantity = Math.Abs(quantityAfter);
        return absoluteQuantity - Math.Truncate(absoluteQuantity);
    }

    public static decimal CalculateWholeQuantity(
        decimal quantityAfter)
    {
        // Truncate rounds toward zero: 22.5 gives 22 and -2.3 gives -2.
        return Math.Truncate(quantityAfter);
    }

    public static decimal CalculateFractionalSettlement(
        decimal fractionalQuantity,
        decimal settlementPrice)
    {
        // A zero fraction yields no cash even when the price is negative, because this return
        // comes before the price check.
        if (fractionalQuantity <= 0)
        {
            return 0m;
        }

        if (settlementPrice < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(settlementPrice),
                "El precio de liquidación no puede ser negativo.");
        }

        return fractionalQuantity * settlementPrice;
    }

    public static void Calculate(
        CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (action.Ratio <= 0)
        {
            throw new ArgumentException(
                "El ratio debe ser mayor que cero.",
                nameof(action));
        }

        // For 15 shares at ratio 1.5 this gives 22.5. The fraction step then stores 0.5, and
        // truncation stores 22. The fraction must be read before QuantityAfter is overwritten with
        // the whole count.
        action.QuantityAfter =
            CalculateQuantityAfter(
                action.QuantityBefore,
                action.Ratio);

        action.FractionalQuantity =
            CalculateFractionalQuantity(
                action.QuantityAfter);

        action.QuantityAfter =
            CalculateWholeQuantity(
                action.QuantityAfter);

        // With a settlement price of 10, a fraction of 0.5 pays 5. With a zero price,
        // CashSettlement keeps whatever value it had.
        if (action.SettlementPrice > 0)
        {
            action.CashSettlement =
                CalculateFractionalSettlement(
                    action.FractionalQuantity,
                    action.SettlementPrice);
        }
    }

    /// <summary>
    /// Checks only null, asset, ratio and settlement price. It does not check the date or the
    /// rights fields that CorporateActionValidationService.IsValid covers.
    /// </summary>
    public static bool IsValid(
        CorporateAction action)
    {
        if (action == null)
        {
            return false;
        }

        if (action.Asset == null)
        {
            return false;
        }

        if (action.Ratio <= 0)
        {
            return false;
        }

        if (action.SettlementPrice < 0)
        {
            return false;
        }

        return true;
    }
}
