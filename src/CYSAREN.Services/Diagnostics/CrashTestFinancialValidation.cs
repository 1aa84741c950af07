/*
 * Checks a rebuilt Portfolio for internal financial consistency and stops at the first broken rule
 * by throwing InvalidOperationException prefixed "VALIDACIÓN FINANCIERA FALLIDA". Run applies its
 * sections in a fixed order: average costs, sells, open positions, dividends, USD operations and
 * corporate actions. Every section except corporate actions also requires that its kind of data
 * exists, so a portfolio with no sells, dividends or USD transactions fails even if every value it
 * does hold is correct. Amounts are compared with a fixed 0.01 tolerance, except cost against
 * quantity times average price, which uses a relative tolerance. Nothing is logged on success.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Domain.Services;
using System;
using System.Linq;

namespace CYSAREN.Services.Diagnostics;

public static class CrashTestFinancialValidation
{
    public static void Run(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);

        // The sections only read the portfolio, so their order decides only which broken rule is
        // reported first.
        ValidateAverageCosts(portfolio);
        ValidateRealizedOperations(portfolio);
        ValidateUnrealizedOperations(portfolio);
        ValidateDividends(portfolio);
        ValidateCurrencyOperations(portfolio);
        ValidateCorporateActions(portfolio);
    }

    private static void ValidateAverageCosts(Portfolio portfolio)
    {
        // Positions without an asset are skipped here because every message reads the ticker.
        var positions = portfolio.Positions.Where(p => p.Asset != null).ToList();

        Verify(positions.Count > 0, "Existen posiciones para validar precio medio.");

        foreach (var position in positions)
        {
            Verify(position.Quantity >= 0, "Cantidad válida para " + position.Asset.Ticker + ".");
            Verify(position.AveragePrice >= 0, "Precio medio válido para " + position.Asset.Ticker + ".");
            Verify(position.TotalCost >= 0, "Coste total válido para " + position.Asset.Ticker + ".");

            // For an open position, TotalCost must equal Quantity × AveragePrice within tolerance,
            // and the average price must be strictly positive.
            if (position.Quantity > 0)
            {
                Verify(position.AveragePrice > 0, "Precio medio positivo para " + position.Asset.Ticker + ".");
                decimal expected = position.Quantity * position.AveragePrice;
                // The tolerance is 0.01% of the cost with a floor of 0.02. A cost of 1000 allows
                // 0.10, while a cost of 100 would allow only 0.01 and so uses 0.02. This absorbs
                // rounding in the stored average price.
                decimal tolerance = Math.Max(0.02m, position.TotalCost * 0.0001m);
                Verify(Math.Abs(expected - position.TotalCost) <= tolerance,
                    "Relación precio medio/coste coherente para " + position.Asset.Ticker + ".");
            }
            else
            {
                // A zero-quantity position must have exactly zero cost, with no tolerance.
                Verify(position.TotalCost == 0,
                    "Una posición sin cantidad no tiene coste para " + position.Asset.Ticker + ".");
            }
        }
    }

    private static void ValidateRealizedOperations(Portfolio portfolio)
    {
        // Only sells with an asset and a positive quantity are counted, and at least one such sell
        // must exist.
        var sells = portfolio.Transactions
            .Where(t => t.Asset != null)
            .Where(t => t.Type == TransactionType.Sell)
            .Where(t => t.Quantity > 0)
            .ToList();

        Verify(sells.Count > 0, "Existen operaciones de venta.");

        foreach (var sell in sells)
        {
            Verify(sell.Quantity > 0,
                "Cantidad vendida válida para " + sell.Asset.Ticker + ".");

            Verify(sell.Price >= 0,
                "Precio de venta válido para " + sell.Asset.Ticker + ".");
        }
    }

    private static void ValidateUnrealizedOperations(Portfolio portfolio)
    {
        // A position is open when Quantity > 0. The checks below recompute value, profit and
        // return from the position's own fields.
        var open = portfolio.Positions
            .Where(p => p.Quantity > 0)
            .ToList();

        Verify(open.Count > 0, "Existen posiciones abiertas.");

        foreach (var position in open)
        {
            decimal expectedMarketValue =
                position.Quantity * position.CurrentPrice;

            Verify(
                AreEqual(position.MarketValue, expectedMarketValue),
                "Valor de mercado correcto para " + position.Asset.Ticker + ".");

            // Profit is checked against the stored MarketValue, not the recomputed one. Together
            // the two checks tie Profit to Quantity × CurrentPrice − TotalCost.
            decimal expectedProfit =
                position.MarketValue - position.TotalCost;

            Verify(
                AreEqual(position.Profit, expectedProfit),
                "Beneficio no realizado coherente para " + position.Asset.Ticker + ".");

            // The return check is skipped at zero cost to avoid dividing by zero. Otherwise a
            // profit of 50 on a cost of 200 must give a ReturnPct of 25.
            if (position.TotalCost > 0)
            {
                decimal expectedReturn =
                    (position.Profit / position.TotalCost) * 100m;

                Verify(
                    AreEqual(position.ReturnPct, expectedReturn),
                    "Rentabilidad correcta para " + position.Asset.Ticker + ".");
            }
        }
    }

    private static void ValidateDividends(Portfolio portfolio)
    {
        var dividends = portfolio.Transactions
            .Where(t => t.Type == TransactionType.Dividend)
            .ToList();

        Verify(dividends.Count > 0, "Existen dividendos.");

        foreach (var dividend in dividends)
        {
            // Net dividend is gross minus withholding. A gross of 10 with withholding of 1.5 gives
            // 8.5, and the net must not be negative.
            decimal expectedNet =
                dividend.GrossDividend - dividend.WithholdingTax;

            Verify(
                dividend.GrossDividend >= 0,
                "Dividendo bruto válido para " + (dividend.Asset?.Ticker ?? "N/D") + ".");

            Verify(
                dividend.WithholdingTax >= 0,
                "Retención válida para " + (dividend.Asset?.Ticker ?? "N/D") + ".");

            Verify(
                expectedNet >= 0,
                "Dividendo neto válido para " + (dividend.Asset?.Ticker ?? "N/D") + ".");
        }

        // The portfolio's Dividends figure must match the net total of all dividend transactions,
        // whether or not they carry an asset.
        decimal expectedTotal = dividends
            .Sum(d => d.GrossDividend - d.WithholdingTax);

        Verify(
            AreEqual(portfolio.Dividends, expectedTotal),
            "Dividendos netos de cartera correctos.");
    }

    private static void ValidateCurrencyOperations(Portfolio portfolio)
    {
        // Currency matches "USD" without regard to case. Each such transaction needs a positive
        // exchange rate and a non-negative exchange fee, and both buys and sells must appear.
        var currencyTransactions = portfolio.Transactions
            .Where(t => t.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase))
            .ToList();

        Verify(currencyTransactions.Count > 0, "Existen operaciones en USD.");

        foreach (var transaction in currencyTransactions)
        {
            Verify(
                transaction.ExchangeRate > 0,
                "Tipo de cambio válido para " + (transaction.Asset?.Ticker ?? "N/D") + ".");

            Verify(
                transaction.CurrencyExchangeFee >= 0,
                "Coste de cambio válido para " + (transaction.Asset?.Ticker ?? "N/D") + ".");
        }

        Verify(
            currencyTransactions.Any(t => t.Type == TransactionType.Buy),
            "Existen compras de activos USD.");

        Verify(
            currencyTransactions.Any(t => t.Type == TransactionType.Sell),
            "Existen ventas de activos USD.");
    }

    private static void ValidateCorporateActions(Portfolio portfolio)
    {
        // Corporate actions are optional: a null or empty list passes with no checks.
        if (portfolio.CorporateActions == null ||
            portfolio.CorporateActions.Count == 0)
        {
            return;
        }

        foreach (var action in portfolio.CorporateActions)
        {
            Verify(
                action.Ratio > 0,
                $"Ratio válido para acción corporativa {action.Id}.");

            Verify(
                action.QuantityBefore >= 0,
                $"Cantidad previa válida para acción corporativa {action.Id}.");

            // The settlement price is checked only when a fractional quantity is left over.
            if (action.FractionalQuantity > 0)
            {
                Verify(
                    action.SettlementPrice >= 0,
                    $"Precio de liquidación fraccionaria válido para acción {action.Id}.");
            }
        }
    }

    /// <summary>
    /// Two amounts count as equal when they differ by at most 0.01. For example, 100.004 and 100.01
    /// match, but 100.00 and 100.02 do not.
    /// </summary>
    private static bool AreEqual(decimal first, decimal second)
    {
        return Math.Abs(first - second) <= 0.01m;
    }

    /// <summary>
    /// Throws on the first false condition, so later checks in the same section never run.
    /// </summary>
    private static void Verify(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(
                "VALIDACIÓN FINANCIERA FALLIDA: " + message);
        }
    }
}
