/*
 * Runs the end-to-end crash test over a portfolio and reports progress as text through an optional
 * OutputSink callback. Run chains several steps in order: structural checks, field-level data
 * checks, position checks, portfolio totals against position sums, a standalone
 * fractional-settlement check, CrashTestFinancialValidation and a final summary. Each passing
 * check writes "OK: ..." to the sink. The first failing check throws InvalidOperationException
 * prefixed "CRASH TEST FALLIDO", so the summary appears only when everything before it has passed.
 * The expected counts are fixed values, so any change to the test data must update them too.
 */
using CYSAREN.Core.Factory;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Domain.Services;
using System;
using System.Linq;

namespace CYSAREN.Services.Diagnostics
{
    public static class CrashTestVerification
    {
        /// <summary>
        /// When the sink is null, checks still run and still throw, but nothing is written. The
        /// property is static, so it is shared by every run in the process.
        /// </summary>
        public static Action<string>? OutputSink { get; set; }

        public static void Run(Portfolio portfolio)
        {
            ArgumentNullException.ThrowIfNull(portfolio);

            VerifyBasePortfolio(portfolio);
            VerifyTransactionData(portfolio);
            VerifyPositions(portfolio);
            VerifyFinancialConsistency(portfolio);
            VerifyFractionalSettlement();
            // The financial validation logs nothing itself; only its exception surfaces.
            CrashTestFinancialValidation.Run(portfolio);
            VerifyCrashTestResult(portfolio);
        }

        private static void VerifyBasePortfolio(Portfolio portfolio)
        {
            // Requires exactly 75 transactions spread over 40 distinct asset Ids. Transactions
            // without an asset are left out of the asset count.
            Verify(portfolio.Transactions.Count == 75,
                $"Número de transacciones correcto: {portfolio.Transactions.Count}.");

            Verify(portfolio.Transactions
                    .Where(t => t.Asset != null)
                    .Select(t => t.Asset!.Id)
                    .Distinct()
                    .Count() == 40,
                "Existen exactamente 40 activos únicos.");

            // Each transaction type must appear at least once. Positions only needs to be
            // non-empty here; the exact count is checked later.
            Verify(portfolio.Transactions.Any(t => t.Type == TransactionType.Buy),
                "Compras OK.");

            Verify(portfolio.Transactions.Any(t => t.Type == TransactionType.Sell),
                "Ventas OK.");

            Verify(portfolio.Transactions.Any(t =>
                    t.Type == TransactionType.Dividend),
                "Dividendos OK.");

            Verify(portfolio.Transactions.Any(t =>
                    t.Type == TransactionType.Expenses),
                "Gastos OK.");

            Verify(portfolio.Positions.Count > 0, "Posiciones OK.");
        }

        private static void VerifyTransactionData(Portfolio portfolio)
        {
            // These checks test existence, not totals. At least one transaction must show each
            // kind of cost or attribute, so test data that drops every buy commission, for
            // example, fails here.
            Verify(portfolio.Transactions.Any(t =>
                    t.Currency.Equals("EUR", StringComparison.OrdinalIgnoreCase)),
                "Transacciones EUR OK.");

            Verify(portfolio.Transactions.Any(t =>
                    t.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase)),
                "Transacciones USD OK.");

            Verify(portfolio.Transactions.Any(t =>
                    t.Type == TransactionType.Buy && t.Commission > 0),
                "Comisiones de compra OK.");

            Verify(portfolio.Transactions.Any(t =>
                    t.Type == TransactionType.Sell && t.MarketFees > 0),
                "Gastos de mercado OK.");

            Verify(portfolio.Transactions.Any(t =>
                    t.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase) &&
                    t.CurrencyExchangeFee > 0),
                "Costes de cambio de divisa OK.");

            Verify(portfolio.Transactions.Any(t =>
                    t.Type == TransactionType.Dividend &&
                    t.GrossDividend > 0 &&
                    t.WithholdingTax > 0),
                "Dividendos y retenciones OK.");

            Verify(portfolio.Transactions.Any(t =>
                    t.Type == TransactionType.Expenses &&
                    t.OtherFees > 0),
                "Gastos adicionales OK.");

            Verify(portfolio.Transactions.Any(t =>
                    t.ExchangeRate > 0 &&
                    t.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase)),
                "Tipos de cambio USD OK.");
        }

        private static void VerifyPositions(Portfolio portfolio)
        {
            // The test expects 33 positions against 40 assets, meaning the list should hold only
            // open positions. The Quantity > 0 check below enforces that for every entry.
            Verify(portfolio.Positions.Count == 33,
                $"Posiciones abiertas esperadas: 33. Actual: {portfolio.Positions.Count}.");

            Verify(portfolio.Positions.All(p => p.Asset != null),
                "Todas las posiciones tienen activo.");

            Verify(portfolio.Positions.All(p => p.Quantity > 0),
                "Todas las posiciones tienen cantidad positiva.");

            Verify(portfolio.Positions.All(p => p.CurrentPrice >= 0),
                "Todos los precios actuales son válidos.");

            Verify(portfolio.Positions.All(p => p.AveragePrice >= 0),
                "Todos los precios medios son válidos.");

            Verify(portfolio.Positions.All(p => p.TotalCost >= 0),
                "Todos los costes de posición son válidos.");

            Verify(portfolio.Positions.All(p => p.MarketValue >= 0),
                "Todos los valores de mercado son válidos.");

            // Asset Ids must be unique, so one asset never appears as two positions.
            Verify(portfolio.Positions
                    .Select(p => p.Asset.Id)
                    .Distinct()
                    .Count() == portfolio.Positions.Count,
                "No existen posiciones duplicadas.");
        }

        private static void VerifyFinancialConsistency(Portfolio portfolio)
        {
            // Market value is recomputed as Quantity × CurrentPrice, while the other totals sum
            // the positions' stored fields.
            decimal marketValue = portfolio.Positions.Sum(p =>
                p.Quantity * p.CurrentPrice);

            decimal totalCost = portfolio.Positions.Sum(p =>
                p.TotalCost);

            decimal profit = portfolio.Positions.Sum(p =>
                p.Profit);

            decimal dividends = portfolio.Positions.Sum(p =>
                p.Dividends);

            Verify(
                AreEqual(portfolio.MarketValue, marketValue),
                "Valor de mercado de cartera coherente.");

            Verify(
                AreEqual(portfolio.TotalCost, totalCost),
                "Coste total de cartera coherente.");

            Verify(
                AreEqual(portfolio.Profit, profit),
                "Beneficio de posiciones coherente.");

            // Together with the dividends check in CrashTestFinancialValidation, this requires
            // three figures to agree within 0.01: the positions' dividends, the portfolio total
            // and the net of the dividend transactions.
            Verify(
                AreEqual(portfolio.Dividends, dividends),
                "Dividendos de cartera coherentes.");

            // Total value must equal market value plus liquidity, for example 10,000 + 500 =
            // 10,500.
            Verify(
                AreEqual(
                    portfolio.TotalPortfolioValue,
                    portfolio.MarketValue + portfolio.Liquidity),
                "Valor total de cartera = mercado + liquidez.");

            Verify(portfolio.MarketValue > 0,
                "La cartera tiene valor de mercado.");

            Verify(portfolio.TotalPortfolioValue > 0,
                "La cartera tiene valor total positivo.");

            Verify(portfolio.Liquidity >= 0,
                "La liquidez es válida.");

            // A return percentage is not allowed to fall below -100, the point where everything
            // invested is lost.
            Verify(portfolio.ReturnPct >= -100,
                "La rentabilidad no es inferior a -100%.");

            Verify(portfolio.Positions.All(p =>
                IsFinite(p.Quantity) &&
                IsFinite(p.AveragePrice) &&
                IsFinite(p.CurrentPrice) &&
                IsFinite(p.TotalCost) &&
                IsFinite(p.MarketValue) &&
                IsFinite(p.Profit) &&
                IsFinite(p.ReturnPct)),
                "No existen valores financieros inválidos.");
        }

        private static void VerifyFractionalSettlement()
        {
            // Builds its own action instead of using the portfolio, so this checks only the
            // calculator. A fractional quantity of 0.5 at a price of 10 must settle at exactly 5,
            // with no tolerance.
            var action = new CorporateAction
            {
                FractionalQuantity = 0.5m,
                SettlementPrice = 10m
            };

            decimal result =
                CorporateActionCalculator.CalculateFractionalSettlement(
                    action.FractionalQuantity,
                    action.SettlementPrice);

            Verify(result == 5m,
                "Liquidación fraccionaria OK.");
        }

        private static void VerifyCrashTestResult(Portfolio portfolio)
        {
            // Reached only when all earlier checks have passed. Amounts are formatted with N2 in
            // the current culture, and EUR is fixed label text.
            Log("==================================================");
            Log("CRASH TEST SUPERADO");

            Log("Cartera        : " + portfolio.Name);

            // Counts distinct asset Ids over transactions, the same measure used by the 40-asset
            // check.
            Log($"Activos         : {portfolio.Transactions
                .Where(t => t.Asset != null)
                .Select(t => t.Asset!.Id)
                .Distinct()
                .Count()}");

            Log($"Transacciones  : {portfolio.Transactions.Count}");

            Log($"Posiciones     : {portfolio.Positions.Count}");

            Log($"Coste total    : {portfolio.TotalCost:N2} EUR");

            Log($"Valor mercado  : {portfolio.MarketValue:N2} EUR");

            Log($"Liquidez       : {portfolio.Liquidity:N2} EUR");

            Log($"Valor cartera  : {portfolio.TotalPortfolioValue:N2} EUR");

            Log($"Beneficio      : {portfolio.Profit:N2} EUR");

            Log($"Dividendos     : {portfolio.Dividends:N2} EUR");

            Log($"Rentabilidad   : {portfolio.ReturnPct:N2}%");

            Log("==================================================");
        }

        /// <summary>
        /// Uses the same 0.01 absolute tolerance as CrashTestFinancialValidation.
        /// </summary>
        private static bool AreEqual(decimal first, decimal second)
        {
            return Math.Abs(first - second) <= 0.01m;
        }

        private static bool IsFinite(decimal value)
        {
            return value >= decimal.MinValue &&
                   value <= decimal.MaxValue;
        }

        private static void Log(string message)
        {
            // Does nothing when no sink is set.
            OutputSink?.Invoke(message);
        }

        /// <summary>
        /// The same message serves as both the success log and the failure text, so each message
        /// describes the passing state.
        /// </summary>
        private static void Verify(bool condition,
                                   string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(
                    "CRASH TEST FALLIDO: " + message);
            }

            Log("OK: " + message);
        }
    }
}
