/*
 * Turns a FiscalSummary into an ordered list of label and amount rows for the Modelo 100
 * savings-income section. Each label is looked up through LocalizationService, so the text follows
 * the active language.
 */
using System.Collections.Generic;
using CYSAREN.Services.Settings;

namespace CYSAREN.Services.ReportServices;

/// <summary>
/// One report row: a localized label and an amount copied from the summary. Concept starts as empty
/// text until Build fills it.
/// </summary>
public sealed class Modelo100Line
{
    public string Concept { get; set; } = "";
    public decimal Amount { get; set; }
}

/// <summary>
/// Presenta el resumen fiscal como las 8 líneas del Modelo 100 (rentas del ahorro).
/// </summary>
public static class Modelo100Builder
{
    /// <summary>
    /// Labels are resolved each time Build runs, so a call inside a LocalizationService.UseLanguage
    /// scope uses that language, and a missing translation shows the key itself. Amounts are copied
    /// unchanged except Spanish withholding: with gross 100, net 70 and foreign 15 it is 15; with
    /// foreign 35 it would be −5 and becomes 0.
    /// </summary>
    public static List<Modelo100Line> Build(FiscalSummary summary) => new()
    {
        new Modelo100Line { Concept = LocalizationService.Instance.T("Modelo100.Concept.Gains"), Amount = summary.Gains },
        new Modelo100Line { Concept = LocalizationService.Instance.T("Modelo100.Concept.DeductibleLosses"), Amount = summary.DeductibleLosses },
        new Modelo100Line { Concept = LocalizationService.Instance.T("Modelo100.Concept.NetPatrimonial"), Amount = summary.NetPatrimonial },
        new Modelo100Line { Concept = LocalizationService.Instance.T("Modelo100.Concept.GrossDividends"), Amount = summary.GrossDividends },
        // Retención española estimada como diferencia entre bruto, neto y retención extranjera, nunca negativa.
        new Modelo100Line { Concept = LocalizationService.Instance.T("Modelo100.Concept.SpanishWithholding"), Amount = System.Math.Max(0, summary.GrossDividends - summary.NetDividends - summary.ForeignWithholding) },
        new Modelo100Line { Concept = LocalizationService.Instance.T("Modelo100.Concept.ForeignWithholding"), Amount = summary.ForeignWithholding },
        new Modelo100Line { Concept = LocalizationService.Instance.T("Modelo100.Concept.NetDividends"), Amount = summary.NetDividends },
        // Art. 27 TRLIRPF: intereses brutos.
        new Modelo100Line { Concept = LocalizationService.Instance.T("Modelo100.Concept.GrossInterest"), Amount = summary.GrossInterest },
    };
}
