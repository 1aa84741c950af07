using System.Collections.Generic;
using System.Linq;
using CYSAREN.Core.Analytics;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.ReportServices;

public sealed class FiscalSummary
{
    /// <summary>Ganancias patrimoniales (Art. 49 TRLIRPF): lotes con beneficio más ganancias por venta de derechos de suscripción.</summary>
    public decimal Gains { get; set; }
    /// <summary>Solo pérdidas patrimoniales compensables (excluye las diferidas). Siempre negativo o cero.</summary>
    public decimal DeductibleLosses { get; set; }
    /// <summary>Art. 49.Uno.3b TRLIRPF: pérdidas patrimoniales que el matcher no compensa (quedan diferidas). Siempre negativo o cero. Solo informativo — no se resta de <see cref="NetPatrimonial"/>.</summary>
    public decimal DisallowedLosses { get; set; }
    /// <summary>Saldo neto pre-compensación (Gains + DeductibleLosses).</summary>
    public decimal NetPatrimonial => Gains + DeductibleLosses;
    public decimal GrossDividends { get; set; }
    public decimal NetDividends { get; set; }
    public decimal ForeignWithholding { get; set; }

    /// <summary>Art. 27 TRLIRPF: intereses brutos en portfolioCurrency.</summary>
    public decimal GrossInterest { get; set; }

    /// <summary>Art. 33.2 TRLIRPF: resultado neto de ventas de derechos de suscripción. Ya incluido en <see cref="Gains"/> y <see cref="DeductibleLosses"/>; aquí solo para el desglose del informe.</summary>
    public decimal RightsSaleGains { get; set; }

    /// <summary>Art. 25.4 TRLIRPF: exceso sobre el valor de adquisición de reducciones de capital, en portfolioCurrency. Informativo: NO se resta de <see cref="Gains"/> ni de <see cref="NetPatrimonial"/>.</summary>
    public decimal CapitalReturnExcess { get; set; }
}

public static class FiscalSummaryCalculator
{
    /// <summary>Exceso de reducciones de capital (Art. 25.4 TRLIRPF) en el ejercicio <paramref name="year"/>, sin ponderar por titularidad.</summary>
    public static decimal CapitalReturnExcessForYear(IEnumerable<Transaction> allTransactions, IEnumerable<CorporateAction> corporateActions, int year)
        => TaxLotMatcher.CapitalReturnExcesses(allTransactions, corporateActions)
            .Where(e => e.Action.Date.Year == year)
            .Sum(e => e.ExcessPortfolioCurrency);

    /// <summary>Calcula el resumen fiscal desde las aportaciones de lote ya en portfolioCurrency, filtradas a un periodo y titularidad por el llamador, más los dividendos/intereses del mismo filtro.</summary>
    public static FiscalSummary Calculate(
        List<RealizedLotMatch> lotMatches,
        List<Transaction> dividends,
        List<Transaction>? interests = null,
        decimal ownershipFraction = 1m,
        List<CorporateAction>? rightsSaleActions = null,
        decimal capitalReturnExcess = 0m)
    {
        // Art. 27 TRLIRPF: intereses brutos, ponderados por la misma ownershipFraction.
        decimal grossInterest = (interests?.Sum(t => t.GrossAmount) ?? 0m) * ownershipFraction;

        // Art. 33.2 TRLIRPF: ventas de derechos de suscripción; las positivas suman a ganancias y las negativas a pérdidas.
        var rightsActions = rightsSaleActions ?? new List<CorporateAction>();
        // Actions are picked by the sign of RightsSaleTaxableGain, but the amount summed is the
        // portfolioCurrency value. Actions with a zero gain go into neither total.
        decimal rightsGains = rightsActions.Where(a => a.RightsSaleTaxableGain > 0).Sum(a => a.RightsSaleTaxableGainPortfolioCurrency) * ownershipFraction;
        decimal rightsLosses = rightsActions.Where(a => a.RightsSaleTaxableGain < 0).Sum(a => a.RightsSaleTaxableGainPortfolioCurrency) * ownershipFraction;

        // Las pérdidas diferidas (LossDisallowed) no entran en las compensables.
        decimal deductibleLosses = lotMatches.Where(m => m.Profit < 0 && !m.LossDisallowed).Sum(m => m.Profit) * ownershipFraction;
        // rightsGains is already weighted by ownershipFraction, so it is added after the lot
        // profits are scaled and is not scaled again.
        decimal gains = lotMatches.Where(m => m.Profit > 0).Sum(m => m.Profit) * ownershipFraction + rightsGains;
        // Both terms are zero or negative, so DeductibleLosses stays zero or negative and includes
        // losses from rights sales.
        decimal losses = deductibleLosses + rightsLosses;

        // Every amount is weighted once by ownershipFraction. Example: with a fraction of 0.5 and
        // lot profits of +1000 and -400, Gains is 500, DeductibleLosses is -200 and NetPatrimonial
        // is 300. capitalReturnExcess is scaled here, so it must be passed unweighted, as
        // CapitalReturnExcessForYear returns it.
        return new FiscalSummary
        {
            GrossInterest = grossInterest,
            CapitalReturnExcess = capitalReturnExcess * ownershipFraction,
            RightsSaleGains = rightsGains + rightsLosses,
            Gains = gains,
            DeductibleLosses = losses,
            DisallowedLosses = lotMatches.Where(m => m.Profit < 0 && m.LossDisallowed).Sum(m => m.Profit) * ownershipFraction,
            GrossDividends = dividends.Sum(d => d.GrossDividend) * ownershipFraction,
            NetDividends = dividends.Sum(d => d.DividendNet) * ownershipFraction,
            ForeignWithholding = dividends.Sum(d => d.WithholdingTaxOrigin) * ownershipFraction
        };
    }
}
