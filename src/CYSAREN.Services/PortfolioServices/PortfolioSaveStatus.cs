/*
 * Outcomes of a portfolio save, from full success to failure.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.PortfolioServices;

public enum PortfolioSaveStatus
{
    Saved,
    SavedLocallyOnly,
    Conflict,
    SessionExpired,
    Failed
}
