namespace CYSAREN.Core.Analytics;

/// <summary>
/// Computes the Spanish IRPF tax due on the savings base. The savings base (base imponible del ahorro)
/// is what gets taxed at the 2024 graduated rates: 19% / 21% / 23% / 27% / 30% with cut-offs at 6k /
/// 50k / 200k / 300k. CYSAREN only models capital gains (realised from sales) because that is what CYSAREN
/// records; dividends and interest would be a separate line in a real return and are intentionally
/// not part of this estimate.
///
/// The numbers are based on Spanish 2024+ rates but the calculator is intentionally coarse — it does
/// not net allowances against the base, nor compensate previous negative years. Treasurers reading the
/// estimate get a clear figure so they can plan; they should still confirm with their
/// gestor before filing. Bracket parameterised in one place so a future rate revision changes one
/// table.
///
/// Every percentage / threshold lives in a named constant rather than an inline literal (rates in
/// percent 19/21/23/27/30, thresholds in euros 6k/50k/200k/300k). If a tax regime changes, edit the
/// constants; the rule itself is unchanged.
/// </summary>
public static class SavingsTaxCalculator
{
    // The five brackets, expressed in euros (limit) and percentages (rate). Limits are the upper edge
    // of each bracket: the top one is unbounded, expressed here as a sentinel constructed in the table.
    internal const decimal BracketLimit0Eur = 6000m;
    internal const decimal BracketLimit1Eur = 50000m;
    internal const decimal BracketLimit2Eur = 200000m;
    internal const decimal BracketLimit3Eur = 300000m;
    internal const decimal Bracket0RatePct = 19m;
    internal const decimal Bracket1RatePct = 21m;
    internal const decimal Bracket2RatePct = 23m;
    internal const decimal Bracket3RatePct = 27m;
    internal const decimal Bracket4RatePct = 30m;

    // Bracket table: each entry is (upper edge in euros, marginal rate). The 5th entry has an
    // unbounded upper edge expressed as decimal.MaxValue. Live inside the class so callers always go
    // through EstimateTax / MarginalTax — the raw constants stay an implementation detail.
    private static readonly (decimal Limit, decimal Rate)[] Brackets =
    [
        (BracketLimit0Eur, Bracket0RatePct / 100m),
        (BracketLimit1Eur, Bracket1RatePct / 100m),
        (BracketLimit2Eur, Bracket2RatePct / 100m),
        (BracketLimit3Eur, Bracket3RatePct / 100m),
        (decimal.MaxValue, Bracket4RatePct / 100m),
    ];

    /// <summary>
    /// Tax due on a total savings base. Negative or zero base returns zero (carryforwards aren't
    /// modelled). Rounded to cents.
    /// </summary>
    public static decimal EstimateTax(decimal savingsBase)
    {
        if (savingsBase <= 0m) return 0m;
        decimal total = 0m;
        decimal prevLimit = 0m;
        foreach (var (limit, rate) in Brackets)
        {
            // Stop once the base is fully covered; without this, later brackets would give a
            // negative slice and subtract tax.
            if (savingsBase <= prevLimit) break;
            // Only the part of the base inside this bracket is taxed at its rate. For a 60,000
            // base: 6,000×19% + 44,000×21% + 10,000×23% = 12,680.
            var slice = Math.Min(savingsBase, limit) - prevLimit;
            total += slice * rate;
            prevLimit = limit;
        }
        // decimal Math.Round defaults to banker's rounding, so a half-cent goes to the even cent.
        return Math.Round(total, 2);
    }

    /// <summary>
    /// Tax attributable to a SALE GAIN, given the assets the client already sold this year. Computed
    /// as <c>EstimateTax(base + gain) − EstimateTax(base)</c>, which is the correct marginal figure
    /// when the new operation pushes the total into a higher bracket. A loss similarly reduces the
    /// total — the inverse difference is returned (negative delta = savings).
    /// </summary>
    public static decimal MarginalTax(decimal existingBase, decimal delta)
    {
        // Both sides are clamped at zero, so a loss saves tax only down to a zero base. Existing
        // 10,000 with delta −20,000 gives 0 − 1,980 = −1,980.
        var before = EstimateTax(Math.Max(0m, existingBase));
        var after = EstimateTax(Math.Max(0m, existingBase + delta));
        return after - before;
    }
}
