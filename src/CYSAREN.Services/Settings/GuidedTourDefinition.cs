using System.Collections.Generic;

namespace CYSAREN.Services.Settings;

/// <summary>
/// Definición de los pasos del tutorial guiado de primer acceso.
/// Compartido entre CYSAREN.ViewModels.Shell (TourHostViewModel) y
/// CYSAREN.UI.Shell.GuidedTourOverlay (code-behind). Vive en CYSAREN.Services para que
/// ambos lo vean sin que uno dependa del otro.
/// </summary>
public static class GuidedTourDefinition
{
    /// <summary>Clave de Preferences para el estado del tutorial:
    /// "pending" (debe ejecutarse en el próximo Home) o "done" (ya completado/saltado).</summary>
    public const string StateKey = "tour.state";

    /// <summary>Clave de Preferences para el paso actual (0..n-1). Solo relevante cuando State == "pending".</summary>
    public const string StepKey = "tour.step";

    /// <summary>
    /// The index in this list is the value saved under StepKey, so Count sets the n in 0..n-1.
    /// Inserting, removing or reordering entries changes which step a pending tour resumes at. The
    /// first entry has an empty route, no selector and no event.
    /// </summary>
    public static readonly IReadOnlyList<GuidedTourStep> Steps = new[]
    {
        new GuidedTourStep("Welcome", "", null, GuidedTourSection.None, null, GuidedTourEvent.None),
        new GuidedTourStep("CreatePortfolio", "/app", "[data-tour='create-portfolio']", GuidedTourSection.Portfolios, "BtnNewPortfolio", GuidedTourEvent.PortfolioCreated),
        new GuidedTourStep("Owners", "/app", "[data-tour='owners']", GuidedTourSection.Portfolios, "BtnManageOwners", GuidedTourEvent.OwnerAdded),
        new GuidedTourStep("ManualTransaction", "/app/movimientos", "[data-tour='new-transaction']", GuidedTourSection.Transactions, "BtnBuy", GuidedTourEvent.TransactionAdded),
        new GuidedTourStep("ImportPdf", "/app/movimientos", "[data-tour='import-pdf']", GuidedTourSection.Transactions, "BtnAiImport", GuidedTourEvent.PdfImported),
        new GuidedTourStep("Positions", "/app", "[data-tour='evolution']", GuidedTourSection.Portfolios, "TourEvolution", GuidedTourEvent.None),
        new GuidedTourStep("Dividends", "/app/dividendos", "[data-tour='dividends']", GuidedTourSection.Dividends, "TourDividends", GuidedTourEvent.None),
        new GuidedTourStep("Taxes", "/app", "[data-tour='fiscal-link']", GuidedTourSection.Portfolios, "BtnFiscalReport", GuidedTourEvent.None),
        new GuidedTourStep("Profile", "/perfil", "[data-tour='tour-toggle']", GuidedTourSection.Profile, "ChkShowTour", GuidedTourEvent.None),
    };
}
