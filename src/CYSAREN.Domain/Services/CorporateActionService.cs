/*
 * Registers a corporate action on a portfolio. Validate throws before anything is added; then the
 * action is added and a snapshot is recorded at its date. Apply and ApplyAndSettle behave the same
 * as Register.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Domain.Services;

public sealed class CorporateActionService
{
    public bool Register(
        Portfolio portfolio,
        CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(action);

        CorporateActionValidationService.Validate(action);

        portfolio.AddCorporateAction(action);

        portfolio.RecordSnapshot(
            action.Date,
            0m);

        // Failures surface as exceptions, so a call that returns always returns true.
        return true;
    }

    public bool Apply(
        Portfolio portfolio,
        CorporateAction action)
    {
        return Register(
            portfolio,
            action);
    }

    public bool ApplyAndSettle(
        Portfolio portfolio,
        CorporateAction action)
    {
        return Register(
            portfolio,
            action);
    }
}
