/*
 * Guided tour events and sections, each with None as zero default.
 */
namespace CYSAREN.Services.Settings;

public enum GuidedTourEvent
{
    None,
    PortfolioCreated,
    OwnerAdded,
    TransactionAdded,
    PdfImported
}

public enum GuidedTourSection
{
    None,
    Portfolios,
    Transactions,
    Dividends,
    Profile
}
