/*
 * Applies corporate actions (splits, reverse splits, mergers, spin-offs and returns of capital) to
 * a portfolio. Each typed helper builds a CorporateAction and passes it to Apply. Apply binds the
 * asset, fills in currency and exchange-rate defaults, and hands the action to the domain
 * CorporateActionService. It then rebuilds the portfolio through the core engine and records a
 * dated snapshot when the action took effect. CreateReturnOfCapital is static, so callers can
 * build that action without applying it.
 */
using System;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using Svc = CYSAREN.Domain.Services;

namespace CYSAREN.Services.PortfolioServices
{
    public sealed class CorporateActionPortfolioService
    {
        /// <summary>
        /// Domain service that performs the position changes; created per instance in the
        /// constructor and used only by Apply.
        /// </summary>
        private readonly Svc.CorporateActionService _corporateActionService;

        public CorporateActionPortfolioService()
        {
            _corporateActionService = new Svc.CorporateActionService();
        }

        /// <summary>
        /// Every Apply* helper ends here. It mutates the passed action before delegating, so the
        /// caller's object keeps the bound asset, currency and exchange rate afterwards; the domain
        /// service's result is returned unchanged.
        /// </summary>
        public bool Apply(
            Portfolio portfolio,
            Asset asset,
            CorporateAction action,
            decimal exchangeRate = 1m)
        {
            ArgumentNullException.ThrowIfNull(portfolio);
            ArgumentNullException.ThrowIfNull(asset);
            ArgumentNullException.ThrowIfNull(action);

            action.Asset = asset;

            // A blank or whitespace currency falls back to the asset's currency; if the asset has
            // none either, it becomes an empty string rather than null.
            if (string.IsNullOrWhiteSpace(action.Currency))
                action.Currency = asset.Currency ?? string.Empty;

            // Non-positive rates mean no conversion: 0 or -2.5 both become 1, while 1.1 stays 1.1.
            action.ExchangeRate = exchangeRate > 0m ? exchangeRate : 1m;

            var applied = _corporateActionService.Apply(portfolio, action);
            // Rebuild runs even when the action was not applied, so derived portfolio figures are
            // recalculated in both cases.
            CYSAREN.Core.Factory.CoreFactory.PortfolioEngine.Rebuild(portfolio);

            // The snapshot is dated by the action's date, not the current time, and is skipped
            // when the action was not applied.
            if (applied)
                portfolio.RecordSnapshot(action.Date);

            return applied;
        }

        public bool ApplySplit(
            Portfolio portfolio,
            Asset asset,
            DateTime date,
            decimal ratio,
            decimal settlementPrice = 0m,
            decimal exchangeRate = 1m)
        {
            var action = new CorporateAction
            {
                Asset = asset,
                Date = date,
                Type = CorporateActionType.Split,
                Ratio = ratio,
                SettlementPrice = settlementPrice
            };

            return Apply(portfolio, asset, action, exchangeRate);
        }

        public bool ApplyReverseSplit(
            Portfolio portfolio,
            Asset asset,
            DateTime date,
            decimal ratio,
            decimal settlementPrice = 0m,
            decimal exchangeRate = 1m)
        {
            // Reverse splits and mergers reject zero or negative ratios before any action is built
            // or the portfolio is touched.
            if (ratio <= 0m)
                throw new ArgumentException("El ratio debe ser mayor que cero.", nameof(ratio));

            var action = new CorporateAction
            {
                Asset = asset,
                Date = date,
                Type = CorporateActionType.ReverseSplit,
                Ratio = ratio,
                SettlementPrice = settlementPrice
            };

            return Apply(portfolio, asset, action, exchangeRate);
        }

        public bool ApplyMerger(
            Portfolio portfolio,
            Asset asset,
            DateTime date,
            decimal ratio,
            decimal settlementPrice = 0m,
            decimal exchangeRate = 1m)
        {
            if (ratio <= 0m)
                throw new ArgumentException("El ratio debe ser mayor que cero.", nameof(ratio));

            var action = new CorporateAction
            {
                Asset = asset,
                Date = date,
                Type = CorporateActionType.Merger,
                Ratio = ratio,
                SettlementPrice = settlementPrice
            };

            return Apply(portfolio, asset, action, exchangeRate);
        }

        public bool ApplySpinOff(
            Portfolio portfolio,
            Asset originAsset,
            DateTime date,
            decimal costBasisReductionAmount,
            decimal exchangeRate = 1m)
        {
            // Spin-offs carry a fixed ratio of 1; their effect is expressed through
            // CostBasisReduction, which must be positive.
            if (costBasisReductionAmount <= 0m)
                throw new ArgumentException(
                    "El importe a repartir debe ser mayor que cero.",
                    nameof(costBasisReductionAmount));

            var action = new CorporateAction
            {
                Asset = originAsset,
                Date = date,
                Type = CorporateActionType.SpinOff,
                Ratio = 1m,
                CostBasisReduction = costBasisReductionAmount
            };

            return Apply(portfolio, originAsset, action, exchangeRate);
        }

        public static CorporateAction CreateReturnOfCapital(
            Asset asset,
            DateTime date,
            decimal amount,
            string? currency = null,
            decimal exchangeRate = 1m)
        {
            if (amount <= 0m)
                throw new ArgumentException("El importe devuelto debe ser mayor que cero.", nameof(amount));

            // CapitalReturnAmount and CostBasisReduction get the same amount, so 250 returned
            // lowers the basis by 250. The rate is clamped the same way as in Apply.
            return new CorporateAction
            {
                Asset = asset,
                Date = date,
                Type = CorporateActionType.ReturnOfCapital,
                Ratio = 1m,
                CapitalReturnAmount = amount,
                CostBasisReduction = amount,
                Currency = currency ?? string.Empty,
                ExchangeRate = exchangeRate > 0m ? exchangeRate : 1m
            };
        }

        public bool ApplyReturnOfCapital(
            Portfolio portfolio,
            Asset asset,
            DateTime date,
            decimal amount,
            decimal exchangeRate = 1m)
        {
            // Currency and rate are set here and again in Apply; the second pass only changes a
            // blank currency or a non-positive rate.
            var action = CreateReturnOfCapital(asset, date, amount, asset.Currency, exchangeRate);
            return Apply(portfolio, asset, action, exchangeRate);
        }
    }
}
