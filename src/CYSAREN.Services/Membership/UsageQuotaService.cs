/*
 * Tracks each account's monthly usage of four AI analysis types and decides whether each may run.
 * Everything goes through one shared Instance whose state lives in a JSON file under the user's
 * Documents folder. The checking, registering and plan members first call ResetIfNewMonth, which
 * reloads the file when the account changed and zeroes the counters when the month changed. Every
 * change is then written straight back to disk. Can* and Ensure* only check, while Register*
 * counts a run or spends a credit. Owner accounts read as Premium with uncapped limits.
 */
using System.Text.Json;

namespace CYSAREN.Services.Membership;

/// <summary>
/// Persistencia local de los contadores de límites mensuales (MONETIZATION_PLAN.md §3.1).
/// </summary>
internal sealed class UsageQuotaState
{
    public MembershipPlan Plan { get; set; }
    /// <summary>
    /// A fresh state has Year and Month at 0, so the first ResetIfNewMonth always stamps the
    /// current month and saves.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public int AssetAnalysesUsed { get; set; }
    public int PortfolioAnalysesUsed { get; set; }
    public int NewsAnalysesUsed { get; set; }
    public int UpcomingDividendsUsed { get; set; }
    /// <summary>
    /// Plan and this balance survive the monthly reset; only the four *Used counters are zeroed.
    /// </summary>
    public int RechargeCreditsBalance { get; set; }
}

public sealed class UsageQuotaService
{
    /// <summary>
    /// Evaluated on every access, so it follows the current account's file suffix. ResetIfNewMonth
    /// compares it with _loadedFile to detect an account switch.
    /// </summary>
    private static string FileName => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "CYSAREN Investor Suite",
        $"usage{Accounts.AppAccountServices.CurrentAccountFileSuffix()}.json");

    /// <summary>
    /// Single shared instance; the private constructor loads the current account's file.
    /// </summary>
    public static UsageQuotaService Instance { get; } = new();

    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Free gets one portfolio analysis and nothing else, Lite gets 4 of each, and Premium gets 30
    /// asset and 10 of each other type.
    /// </summary>
    public static readonly IReadOnlyDictionary<MembershipPlan, PlanLimits> Limits =
        new Dictionary<MembershipPlan, PlanLimits>
        {
            [MembershipPlan.Free] = new()
            {
                AssetAnalysesPerMonth = 0,
                PortfolioAnalysesPerMonth = 1,
                NewsAnalysesPerMonth = 0,
                UpcomingDividendsPerMonth = 0,
            },
            [MembershipPlan.Lite] = new()
            {
                AssetAnalysesPerMonth = 4,
                PortfolioAnalysesPerMonth = 4,
                NewsAnalysesPerMonth = 4,
                UpcomingDividendsPerMonth = 4,
            },
            [MembershipPlan.Premium] = new()
            {
                AssetAnalysesPerMonth = 30,
                PortfolioAnalysesPerMonth = 10,
                NewsAnalysesPerMonth = 10,
                UpcomingDividendsPerMonth = 10,
            },
        };

    /// <summary>Propietario: todo ilimitado.</summary>
    private static readonly PlanLimits _unlimitedLimits = new();

    private UsageQuotaState _state = new();

    // Fichero (usage{sufijo}.json) de la cuenta cuyos contadores están cargados.
    private string _loadedFile = string.Empty;

    /// <summary>Override de cuenta propietaria desde CYSAREN Web; si es null se usa la cuenta actual.</summary>
    public bool? WebOwnerAccountOverride { get; set; }

    /// <summary>
    /// A non-null override wins, even when it is false. Otherwise the current user's owner flag
    /// decides, and a missing user counts as not owner.
    /// </summary>
    private bool IsOwnerEffective =>
        WebOwnerAccountOverride ?? Settings.UserService.Instance.CurrentUser?.IsOwnerAccount == true;

    /// <summary>
    /// Owners read as Premium whatever plan is stored. The reset runs first so the state belongs to
    /// the current account.
    /// </summary>
    private MembershipPlan EffectivePlan
    {
        get { ResetIfNewMonth(); return IsOwnerEffective ? MembershipPlan.Premium : _state.Plan; }
    }

    private UsageQuotaService()
    {
        Load();
    }

    private void Load()
    {
        // Set before the ResetIfNewMonth call at the end, so that call sees a matching file name
        // and does not re-enter Load.
        _loadedFile = FileName;
        _state = new UsageQuotaState();
        if (File.Exists(FileName))
        {
            try
            {
                var state = JsonSerializer.Deserialize<UsageQuotaState>(File.ReadAllText(FileName), _jsonOptions);
                if (state is not null) _state = state;
            }
            catch
            {
                // Malformed JSON falls back to an empty state instead of failing construction. A
                // deserialized null is handled the same way by the check above.
                _state = new UsageQuotaState();
            }
        }

        // For a missing or bad file the new state has Year 0, so this stamps the current month and
        // saves, creating the file.
        ResetIfNewMonth();
    }

    public void Save()
    {
        var json = JsonSerializer.Serialize(_state, _jsonOptions);
        var dir = Path.GetDirectoryName(FileName);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(FileName, json);
    }

    private void ResetIfNewMonth()
    {
        // Cambió la cuenta en uso: sus propios contadores, sin mezclarlos con los de la anterior.
        if (_loadedFile != FileName)
            Load();

        var now = DateTime.Now;
        // Year and month are compared separately, so the same month in another year also resets.
        if (_state.Year != now.Year || _state.Month != now.Month)
        {
            _state.Year = now.Year;
            _state.Month = now.Month;
            _state.AssetAnalysesUsed = 0;
            _state.PortfolioAnalysesUsed = 0;
            _state.NewsAnalysesUsed = 0;
            _state.UpcomingDividendsUsed = 0;
            Save();
        }
    }

    public MembershipPlan CurrentPlan
    {
        get => EffectivePlan;
        set
        {
            // Reloads first if the account changed, so the plan is written into the current
            // account's file.
            ResetIfNewMonth();
            _state.Plan = value;
            Save();
        }
    }

    /// <summary>
    /// Owners get the all-null limits, which every Can* check treats as unlimited.
    /// </summary>
    public PlanLimits CurrentLimits
        => IsOwnerEffective ? _unlimitedLimits : Limits[EffectivePlan];

    /// <summary>
    /// Plain reads of the loaded state. Unlike the Can* and Register* methods, they do not call
    /// ResetIfNewMonth first.
    /// </summary>
    public int AssetAnalysesUsed => _state.AssetAnalysesUsed;
    public int PortfolioAnalysesUsed => _state.PortfolioAnalysesUsed;
    public int NewsAnalysesUsed => _state.NewsAnalysesUsed;
    public int UpcomingDividendsUsed => _state.UpcomingDividendsUsed;
    public int RechargeCreditsBalance => _state.RechargeCreditsBalance;

    public bool CanRunAssetAnalysis()
    {
        ResetIfNewMonth();
        var limit = CurrentLimits.AssetAnalysesPerMonth;
        // Allowed when uncapped, under the cap, or with any credit left. For example, Lite at 4/4
        // with 2 credits returns true, and Free with asset cap 0 and no credits returns false.
        return limit is null || _state.AssetAnalysesUsed < limit || _state.RechargeCreditsBalance > 0;
    }

    public bool CanRunPortfolioAnalysis()
    {
        ResetIfNewMonth();
        var limit = CurrentLimits.PortfolioAnalysesPerMonth;
        return limit is null || _state.PortfolioAnalysesUsed < limit || _state.RechargeCreditsBalance > 0;
    }

    public bool CanRunNewsAnalysis()
    {
        ResetIfNewMonth();
        var limit = CurrentLimits.NewsAnalysesPerMonth;
        return limit is null || _state.NewsAnalysesUsed < limit || _state.RechargeCreditsBalance > 0;
    }

    public bool CanRunUpcomingDividendsAnalysis()
    {
        ResetIfNewMonth();
        var limit = CurrentLimits.UpcomingDividendsPerMonth;
        return limit is null || _state.UpcomingDividendsUsed < limit || _state.RechargeCreditsBalance > 0;
    }

    public void RegisterAssetAnalysis()
    {
        ResetIfNewMonth();
        var limit = CurrentLimits.AssetAnalysesPerMonth;
        // Credits are spent only once the cap is reached. Lite at 3/4 moves to 4/4 with credits
        // untouched, while at 4/4 with 2 credits the balance drops to 1 and the counter stays at
        // 4. Uncapped owners, and capped users without credits, just increment the counter.
        if (limit is not null && _state.AssetAnalysesUsed >= limit && _state.RechargeCreditsBalance > 0)
            _state.RechargeCreditsBalance--;
        else
            _state.AssetAnalysesUsed++;
        Save();
    }

    public void RegisterPortfolioAnalysis()
    {
        ResetIfNewMonth();
        var limit = CurrentLimits.PortfolioAnalysesPerMonth;
        if (limit is not null && _state.PortfolioAnalysesUsed >= limit && _state.RechargeCreditsBalance > 0)
            _state.RechargeCreditsBalance--;
        else
            _state.PortfolioAnalysesUsed++;
        Save();
    }

    /// <summary>Fija el saldo de bonos CYSAREN Web.</summary>
    public void SetRechargeCreditsBalance(int balance)
    {
        // Overwrites rather than adds, with no clamping. Any value at or below zero unlocks
        // nothing.
        ResetIfNewMonth();
        _state.RechargeCreditsBalance = balance;
        Save();
    }

    public void RegisterNewsAnalysis()
    {
        ResetIfNewMonth();
        var limit = CurrentLimits.NewsAnalysesPerMonth;
        if (limit is not null && _state.NewsAnalysesUsed >= limit && _state.RechargeCreditsBalance > 0)
            _state.RechargeCreditsBalance--;
        else
            _state.NewsAnalysesUsed++;
        Save();
    }

    public void RegisterUpcomingDividendsAnalysis()
    {
        ResetIfNewMonth();
        var limit = CurrentLimits.UpcomingDividendsPerMonth;
        if (limit is not null && _state.UpcomingDividendsUsed >= limit && _state.RechargeCreditsBalance > 0)
            _state.RechargeCreditsBalance--;
        else
            _state.UpcomingDividendsUsed++;
        Save();
    }

    /// <summary>Lanza <see cref="QuotaExceededException"/> si la cuota queda agotada.</summary>
    public void EnsureAssetQuota()
    {
        // CanRunAssetAnalysis runs the reset before AssetAnalysesUsed is read, so the exception
        // reports this month's usage. A null limit always passes the check, so the ?? 0 only fills
        // the int parameter.
        if (!CanRunAssetAnalysis())
            throw new QuotaExceededException(
                AnalysisQuotaType.Asset,
                CurrentPlan,
                CurrentLimits.AssetAnalysesPerMonth ?? 0,
                AssetAnalysesUsed);
    }

    /// <summary>Lanza <see cref="QuotaExceededException"/> si la cuota queda agotada.</summary>
    public void EnsurePortfolioQuota()
    {
        if (!CanRunPortfolioAnalysis())
            throw new QuotaExceededException(
                AnalysisQuotaType.Portfolio,
                CurrentPlan,
                CurrentLimits.PortfolioAnalysesPerMonth ?? 0,
                PortfolioAnalysesUsed);
    }

    /// <summary>Lanza <see cref="QuotaExceededException"/> si la cuota queda agotada.</summary>
    public void EnsureNewsQuota()
    {
        if (!CanRunNewsAnalysis())
            throw new QuotaExceededException(
                AnalysisQuotaType.News,
                CurrentPlan,
                CurrentLimits.NewsAnalysesPerMonth ?? 0,
                NewsAnalysesUsed);
    }

    /// <summary>Lanza <see cref="QuotaExceededException"/> si la cuota de dividendos queda agotada.</summary>
    public void EnsureUpcomingDividendsQuota()
    {
        if (!CanRunUpcomingDividendsAnalysis())
            throw new QuotaExceededException(
                AnalysisQuotaType.UpcomingDividends,
                CurrentPlan,
                CurrentLimits.UpcomingDividendsPerMonth ?? 0,
                UpcomingDividendsUsed);
    }

    /// <summary>
    /// Known plans map to their display names; any other enum value falls back to its ToString
    /// text.
    /// </summary>
    public static string PlanName(MembershipPlan plan) => plan switch
    {
        MembershipPlan.Free => "Free",
        MembershipPlan.Lite => "Lite",
        MembershipPlan.Premium => "Premium",
        _ => plan.ToString()
    };
}
