using CYSAREN.Services.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.ReportServices;

public sealed class LossApplicationSuggestion
{
    public FiscalLossCarryover Entry { get; set; } = null!;
    public decimal SuggestedAmount { get; set; }
}

/// <summary>
/// Pérdidas patrimoniales pendientes de ejercicios anteriores (Art. 49.Uno.2ª TRLIRPF):
/// regla FIFO antiguo-primero dentro de la ventana de 4 años.
/// </summary>
public static class FiscalLossCarryoverService
{
    private const int WindowYears = 4;

    public static List<FiscalLossCarryover> GetAvailable(IEnumerable<FiscalLossCarryover> all, int fiscalYear)
    {
        // Keeps losses that still have a balance and whose origin year falls from four years
        // before up to the year before the fiscal year. For year N that is N-4 through N-1.
        // Sorting by origin year puts the oldest first, which is what makes Suggest FIFO.
        return all
            .Where(c => c.RemainingAmount > 0
                        && c.OriginYear < fiscalYear
                        && c.OriginYear >= fiscalYear - WindowYears)
            .OrderBy(c => c.OriginYear)
            .ToList();
    }

    /// <summary>Misma ventana, pero acotada a pérdidas con la misma titularidad (<paramref name="ownerUserId"/>).</summary>
    public static List<FiscalLossCarryover> GetAvailable(
        IEnumerable<FiscalLossCarryover> all, int fiscalYear, Guid? ownerUserId)
        => GetAvailable(all.Where(c => c.OwnerUserId == ownerUserId), fiscalYear);

    /// <summary>Sugerencia orientativa de cuánto compensar contra <paramref name="gainToOffset"/>, FIFO antiguo-primero, acotada a pérdidas con la misma titularidad (<paramref name="ownerUserId"/>).</summary>
    public static List<LossApplicationSuggestion> Suggest(IEnumerable<FiscalLossCarryover> all,
        int fiscalYear, decimal gainToOffset, Guid? ownerUserId)
        => Suggest(all.Where(c => c.OwnerUserId == ownerUserId), fiscalYear, gainToOffset);

    /// <summary>
    /// Sugerencia orientativa de cuánto compensar contra <paramref name="gainToOffset"/>,
    /// FIFO antiguo-primero, sin filtro de titularidad.
    /// </summary>
    public static List<LossApplicationSuggestion> Suggest(IEnumerable<FiscalLossCarryover> all, int fiscalYear, decimal gainToOffset)
    {
        var result = new List<LossApplicationSuggestion>();
        decimal remainingGain = gainToOffset;

        foreach (var entry in GetAvailable(all, fiscalYear))
        {
            // A gain of zero or less produces an empty list. Once the gain is covered, younger
            // losses are not suggested.
            if (remainingGain <= 0) break;
            // Example: gain 300 against losses of 200 and then 500 gives suggestions of 200 and
            // 100.
            var amount = Math.Min(entry.RemainingAmount, remainingGain);
            result.Add(new LossApplicationSuggestion { Entry = entry, SuggestedAmount = amount });
            remainingGain -= amount;
        }

        return result;
    }

    /// <summary>Descuenta de RemainingAmount lo aplicado, sin bajar de cero.</summary>
    public static void ApplyAndConsume(IEnumerable<LossApplicationSuggestion> suggestions)
    {
        foreach (var s in suggestions)
        {
            // This changes the same entry objects that were passed to Suggest, so the caller's
            // carryover list is updated in place.
            s.Entry.RemainingAmount -= s.SuggestedAmount;
            if (s.Entry.RemainingAmount < 0) s.Entry.RemainingAmount = 0;
        }
    }
}
