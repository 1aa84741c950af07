/*
 * Holds a signed-in user's membership plan, recharge-credit balance and per-period analysis
 * counters in memory, loaded from a Supabase REST backend and updated as analyses run.
 * RefreshAsync loads the entitlement (owner flag first, then the entitlements row) and the usage
 * counters separately, and each falls back to Free or zero on its own failure. The Can and Ensure
 * methods check a counter against the PlanLimits for the current plan, and the Register methods
 * then either spend a recharge credit or bump the counter, posting the change to the server
 * without awaiting it. Reads and usage increments go through SendWithRetryAsync, which refreshes
 * the shared session's access token once on a 401. Until RefreshAsync has run, the state is Free
 * with zero usage and auto-renew on.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

using CYSAREN.Services.Membership;

namespace CYSAREN.Services.Accounts.Supabase;

/// <summary>
/// Cloud-backed IEntitlementService. Reads the caller's plan from
/// the entitlements table and the period usage from the
/// get_current_usage / increment_usage RPCs.
///
/// The plan domain is identical to the local service — same
/// MembershipPlan enum, same PlanLimits per plan — so each
/// analysis service's quota guard works without any change.
///
/// Auto-renewal metadata (cancel_at_period_end / renews_at) is
/// surfaced to the UI; the desktop client never mutates that
/// state directly.
/// </summary>
public sealed class RemoteEntitlementService : IEntitlementService
{
    /// <summary>
    /// Owned by this instance with a 20-second timeout; the apikey default header added in the
    /// constructor goes on every request sent through it, including the token refresh.
    /// </summary>
    private readonly HttpClient _http;
    private readonly SupabaseConfig _config;
    /// <summary>
    /// Shared with other code: TryRefreshAccessTokenAsync writes new tokens into it, and every
    /// request builder reads AccessToken at build time.
    /// </summary>
    private readonly SupabaseSession _session;
    /// <summary>
    /// When true, each successful entitlement fetch copies the recharge balance into the
    /// UsageQuotaService singleton.
    /// </summary>
    private readonly bool _mirrorRechargeToLocalQuota;

    private MembershipPlan _plan = MembershipPlan.Free;
    private int _assetUsed;
    private int _portfolioUsed;
    private DateTimeOffset? _renewsAt;
    private string? _billingInterval;
    private int _newsUsed;
    private int _upcomingDividendsUsed;
    /// <summary>
    /// Credits act as overflow for any quota. A counter already at its limit still passes its Can
    /// check while this is above zero, and each analysis past the limit spends one credit instead
    /// of bumping the counter.
    /// </summary>
    private int _rechargeCredits;
    private bool _autoRenew = true;
    /// <summary>
    /// Hold dates only, because FetchUsageAsync keeps just the date part of the server values.
    /// </summary>
    private DateTime? _usagePeriodStart;
    private DateTime? _usagePeriodEnd;

    public RemoteEntitlementService(
        SupabaseConfig config,
        SupabaseSession session,
        bool mirrorRechargeToLocalQuota = false)
    {
        _config = config;
        _session = session;
        _mirrorRechargeToLocalQuota = mirrorRechargeToLocalQuota;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        _http.DefaultRequestHeaders.Add("apikey", config.PublishableKey);
    }

    public MembershipPlan CurrentPlan => _plan;

    /// <summary>
    /// Read from the same static Limits table the local service uses, so a plan change alters every
    /// Can and Ensure result at once.
    /// </summary>
    public PlanLimits CurrentLimits => UsageQuotaService.Limits[_plan];

    public int AssetAnalysesUsed => _assetUsed;
    public int PortfolioAnalysesUsed => _portfolioUsed;
    public int NewsAnalysesUsed => _newsUsed;
    public int UpcomingDividendsUsed => _upcomingDividendsUsed;
    public int RechargeCreditsBalance => _rechargeCredits;
    public bool AutoRenew => _autoRenew;
    public DateTimeOffset? RenewsAt => _renewsAt;

    /// <summary>
    /// Stripe-side billing cadence: "month" or "year". Null when there is no live
    /// subscription (free plan, or active lifetime, which has no recurring interval).
    /// </summary>
    public string? BillingInterval => _billingInterval;

    /// <summary>True when the user is on an annual Stripe plan (Lite or Premium yearly).</summary>
    public bool IsAnnualBilling => _billingInterval == "year";

    public DateTime? UsagePeriodStart => _usagePeriodStart;
    public DateTime? UsagePeriodEnd => _usagePeriodEnd;

    public async Task RefreshAsync()
    {
        // Only meaningful while signed in. Callers that are not signed
        // in never reach the analysis quota paths in cloud mode.
        if (!_session.IsSignedIn)
        {
            // Returns without touching any field, so values from an earlier refresh stay in place.
            return;
        }

        // Entitlement and usage sit in separate try blocks, so an exception in one leaves the
        // other's result intact.
        try
        {
            // Fetch both independently — one failure (e.g. entitlements 400 from an empty
            // table early in provisioning) must not zero out quota counts in the usage window.
            (_plan, _rechargeCredits, _autoRenew, _renewsAt, _billingInterval) = await FetchEntitlementAsync();

            if (_mirrorRechargeToLocalQuota)
            {
                // Runs only on a successful fetch, so a failed fetch never pushes the zero balance
                // from the catch block.
                UsageQuotaService.Instance.SetRechargeCreditsBalance(_rechargeCredits);
            }
        }
        catch
        {
            // These defaults match what FetchEntitlementAsync returns when there is no row or the
            // request fails.
            _plan = MembershipPlan.Free;
            _rechargeCredits = 0;
            _autoRenew = true;
            _renewsAt = null;
            _billingInterval = null;
        }

        // Runs even when the entitlement fetch failed.
        try
        {
            (_assetUsed, _portfolioUsed, _newsUsed, _upcomingDividendsUsed, _usagePeriodStart, _usagePeriodEnd) = await FetchUsageAsync();
        }
        catch
        {
            _assetUsed = 0;
            _portfolioUsed = 0;
            _newsUsed = 0;
            _upcomingDividendsUsed = 0;
            _usagePeriodStart = null;
            _usagePeriodEnd = null;
        }
    }

    private async Task<(MembershipPlan Plan, int Recharge, bool AutoRenew, DateTimeOffset? RenewsAt, string? BillingInterval)> FetchEntitlementAsync()
    {
        // Owner accounts: unconditional Premium-equivalent quota,
        // regardless of paid entitlement or monthly window.
        if (await IsOwnerAccountAsync())
        {
            return (MembershipPlan.Premium, 0, true, null, null);
        }

        var response = await SendEntitlementSelectAsync("plan,status,recharge_credits,cancel_at_period_end,renews_at,billing_interval");
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            // A 400, as PostgREST returns for a column the table lacks, triggers a second select
            // without billing_interval, so the interval then comes back null.
            response = await SendEntitlementSelectAsync("plan,status,recharge_credits,cancel_at_period_end,renews_at");
        }

        if (!response.IsSuccessStatusCode)
        {
            // A non-success status returns defaults instead of throwing, so RefreshAsync's catch
            // does not run, though the values are the same.
            return (MembershipPlan.Free, 0, true, null, null);
        }

        var rows = await response.Content.ReadFromJsonAsync<SupabaseEntitlementRow[]>();
        // Only the first row is used; an empty or null array means Free.
        var entitlement = rows?.FirstOrDefault();
        if (entitlement is null)
        {
            return (MembershipPlan.Free, 0, true, null, null);
        }

        // Any status other than "active" gives Free whatever the plan column says; for example,
        // plan "premium" with status "past_due" yields Free.
        var plan = entitlement.Status == "active"
            ? ParsePlan(entitlement.Plan)
            : MembershipPlan.Free;

        // The interval is kept only for a paid plan and only when it is exactly "month" or "year";
        // any other text becomes null.
        var interval = plan != MembershipPlan.Free && entitlement.BillingInterval is "month" or "year"
            ? entitlement.BillingInterval
            : null;

        return (
            plan,
            entitlement.RechargeCredits,
            !entitlement.CancelAtPeriodEnd,
            entitlement.RenewsAt,
            interval);
    }

    /// <summary>
    /// The builder makes a new HttpRequestMessage on each call, since one message cannot be sent
    /// twice, and the retry picks up a refreshed token.
    /// </summary>
    private Task<HttpResponseMessage> SendEntitlementSelectAsync(string columns)
        => SendWithRetryAsync(() =>
        {
            var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{_config.Url}/rest/v1/entitlements?account_id=eq.{_session.UserId}&select={columns}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
            return request;
        });

    private async Task<bool> IsOwnerAccountAsync()
    {
        // Any exception or failed status counts as not an owner, so lookup trouble falls through
        // to the normal entitlement query.
        try
        {
            var response = await SendWithRetryAsync(() =>
            {
                var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    $"{_config.Url}/rest/v1/profiles?id=eq.{_session.UserId}&select=is_owner_account");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
                return request;
            });

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var profiles = await response.Content.ReadFromJsonAsync<SupabaseProfileRow[]>();
            // True only when the first row's flag is true; a missing row or null flag gives false.
            return profiles?.FirstOrDefault()?.IsOwnerAccount == true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<(int AssetUsed, int PortfolioUsed, int NewsUsed, int UpcomingUsed, DateTime? PeriodStart, DateTime? PeriodEnd)> FetchUsageAsync()
    {
        var response = await SendWithRetryAsync(() =>
        {
            var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"{_config.Url}/rest/v1/rpc/get_current_usage")
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
            return request;
        });

        if (!response.IsSuccessStatusCode)
        {
            // A failed status returns zero counts and null dates, the same values the catch in
            // RefreshAsync would set.
            return (0, 0, 0, 0, null, null);
        }

        var rows = await response.Content.ReadFromJsonAsync<SupabaseCurrentUsageRow[]>();
        var row = rows?.FirstOrDefault();
        if (row is null)
        {
            return (0, 0, 0, 0, null, null);
        }

        // Date properties keep only the calendar date of the server timestamps.
        return (
            row.AssetAnalysesUsed,
            row.PortfolioAnalysesUsed,
            row.NewsAnalysesUsed,
            row.UpcomingDividendsUsed,
            row.PeriodStart?.Date,
            row.PeriodEnd?.Date);
    }

    /// <summary>
    /// Sends a request and, if the API gateway rejects the JWT with 401 (expired token,
    /// e.g. a session restored from disk after a long gap), refreshes the access token
    /// once via the refresh_token grant and retries.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> buildRequest)
    {
        var response = await _http.SendAsync(buildRequest());

        // Retries at most once. If the refresh fails, the original 401 response is returned, and a
        // second 401 is returned as it is.
        if (response.StatusCode == HttpStatusCode.Unauthorized && await TryRefreshAccessTokenAsync())
        {
            response = await _http.SendAsync(buildRequest());
        }

        return response;
    }

    private async Task<bool> TryRefreshAccessTokenAsync()
    {
        // Without a refresh token there is nothing to exchange, so no request is made.
        if (string.IsNullOrEmpty(_session.RefreshToken))
        {
            return false;
        }

        try
        {
            // Posted directly on _http rather than through SendWithRetryAsync, so a failed refresh
            // cannot recurse; it carries only the apikey header, not a bearer token.
            var response = await _http.PostAsJsonAsync(
                $"{_config.Url}/auth/v1/token?grant_type=refresh_token",
                new { refresh_token = _session.RefreshToken });

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var auth = await response.Content.ReadFromJsonAsync<SupabaseAuthResponse>();
            if (string.IsNullOrEmpty(auth?.AccessToken))
            {
                return false;
            }

            _session.AccessToken = auth.AccessToken;
            // Keeps the old refresh token when the response does not include a new one.
            _session.RefreshToken = auth.RefreshToken ?? _session.RefreshToken;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Lite" or an empty value maps to Free.
    /// </summary>
    private static MembershipPlan ParsePlan(string plan) =>
        plan switch
        {
            "lite" => MembershipPlan.Lite,
            "premium" => MembershipPlan.Premium,
            _ => MembershipPlan.Free
        };

    public bool CanRunAssetAnalysis()
    {
        var lim = CurrentLimits.AssetAnalysesPerMonth;
        // A null limit means unlimited. With a limit of 5 and 5 used, this is false unless at
        // least one recharge credit remains.
        return lim is null || _assetUsed < lim || _rechargeCredits > 0;
    }

    public bool CanRunPortfolioAnalysis()
    {
        var lim = CurrentLimits.PortfolioAnalysesPerMonth;
        return lim is null || _portfolioUsed < lim || _rechargeCredits > 0;
    }

    public bool CanRunNewsAnalysis()
    {
        var lim = CurrentLimits.NewsAnalysesPerMonth;
        return lim is null || _newsUsed < lim || _rechargeCredits > 0;
    }

    public bool CanRunUpcomingDividendsAnalysis()
    {
        var lim = CurrentLimits.UpcomingDividendsPerMonth;
        return lim is null || _upcomingDividendsUsed < lim || _rechargeCredits > 0;
    }

    public void RegisterAssetAnalysis()
    {
        var lim = CurrentLimits.AssetAnalysesPerMonth;
        // A credit is spent only once the counter has reached a non-null limit. With limit 3, used
        // 3 and credits 2, credits drop to 1 and used stays 3; below the limit, or with no credits
        // left, the counter goes up instead.
        if (lim is not null && _assetUsed >= lim && _rechargeCredits > 0)
        {
            _rechargeCredits--;
            // Fire-and-forget: the task is discarded, and the method catches its own exceptions.
            _ = PersistRechargeConsumptionAsync();
            return;
        }
        _assetUsed++;
        // The local increment is optimistic; PersistUsageAsync overwrites it with the server's
        // count when the call succeeds.
        _ = PersistUsageAsync("asset");
    }

    public void RegisterPortfolioAnalysis()
    {
        var lim = CurrentLimits.PortfolioAnalysesPerMonth;
        if (lim is not null && _portfolioUsed >= lim && _rechargeCredits > 0)
        {
            _rechargeCredits--;
            _ = PersistRechargeConsumptionAsync();
            return;
        }
        _portfolioUsed++;
        _ = PersistUsageAsync("portfolio");
    }

    public void RegisterNewsAnalysis()
    {
        var lim = CurrentLimits.NewsAnalysesPerMonth;
        if (lim is not null && _newsUsed >= lim && _rechargeCredits > 0)
        {
            _rechargeCredits--;
            _ = PersistRechargeConsumptionAsync();
            return;
        }
        _newsUsed++;
        _ = PersistUsageAsync("news");
    }

    public void RegisterUpcomingDividendsAnalysis()
    {
        var lim = CurrentLimits.UpcomingDividendsPerMonth;
        if (lim is not null && _upcomingDividendsUsed >= lim && _rechargeCredits > 0)
        {
            _rechargeCredits--;
            _ = PersistRechargeConsumptionAsync();
            return;
        }
        _upcomingDividendsUsed++;
        _ = PersistUsageAsync("upcoming_dividends");
    }

    /// <summary>
    /// Sends directly on _http, so there is no 401 token refresh, and the response status is
    /// ignored; the local decrement stands until the next RefreshAsync.
    /// </summary>
    private async Task PersistRechargeConsumptionAsync()
    {
        if (!_session.IsSignedIn)
        {
            return;
        }

        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_config.Url}/rest/v1/rpc/consume_recharge_credits")
            {
                Content = JsonContent.Create(new { p_count = 1 })
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
            await _http.SendAsync(req);
        }
        catch
        {
            // Local balance already decremented; next RefreshAsync resyncs from server.
        }
    }

    private async Task PersistUsageAsync(string kind)
    {
        if (!_session.IsSignedIn)
        {
            return;
        }

        try
        {
            // The kind strings must match what the increment_usage RPC accepts and the switch
            // below.
            var response = await SendWithRetryAsync(() =>
            {
                var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    $"{_config.Url}/rest/v1/rpc/increment_usage")
                {
                    Content = JsonContent.Create(new { p_kind = kind })
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
                return request;
            });

            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            // The body is read as the new counter value. For example, if local is 4 after the
            // increment but the server returns 6, the field becomes 6.
            var newCount = await response.Content.ReadFromJsonAsync<int?>();
            if (newCount is null)
            {
                return;
            }

            // A kind outside these four cases leaves every counter unchanged.
            switch (kind)
            {
                case "asset":
                    _assetUsed = newCount.Value;
                    break;
                case "portfolio":
                    _portfolioUsed = newCount.Value;
                    break;
                case "news":
                    _newsUsed = newCount.Value;
                    break;
                case "upcoming_dividends":
                    _upcomingDividendsUsed = newCount.Value;
                    break;
            }
        }
        catch
        {
            // Persistence is best-effort — the next RefreshAsync will
            // resync the server-side counters.
        }
    }

    /// <summary>
    /// Only checks and throws; the caller still has to call the matching Register method after the
    /// analysis. The Can check returns true whenever the limit is null, so the throw path only runs
    /// with a non-null limit.
    /// </summary>
    public void EnsureAssetQuota()
    {
        if (!CanRunAssetAnalysis())
        {
            throw new QuotaExceededException(
                AnalysisQuotaType.Asset,
                CurrentPlan,
                CurrentLimits.AssetAnalysesPerMonth!.Value,
                AssetAnalysesUsed);
        }
    }

    /// <summary>
    /// Same check-and-throw pattern as the asset quota, for portfolio analyses.
    /// </summary>
    public void EnsurePortfolioQuota()
    {
        if (!CanRunPortfolioAnalysis())
        {
            throw new QuotaExceededException(
                AnalysisQuotaType.Portfolio,
                CurrentPlan,
                CurrentLimits.PortfolioAnalysesPerMonth!.Value,
                PortfolioAnalysesUsed);
        }
    }

    /// <summary>
    /// Same check-and-throw pattern as the asset quota, for news analyses.
    /// </summary>
    public void EnsureNewsQuota()
    {
        if (!CanRunNewsAnalysis())
        {
            throw new QuotaExceededException(
                AnalysisQuotaType.News,
                CurrentPlan,
                CurrentLimits.NewsAnalysesPerMonth!.Value,
                NewsAnalysesUsed);
        }
    }

    /// <summary>
    /// Same check-and-throw pattern as the asset quota, for upcoming dividends analyses.
    /// </summary>
    public void EnsureUpcomingDividendsQuota()
    {
        if (!CanRunUpcomingDividendsAnalysis())
        {
            throw new QuotaExceededException(
                AnalysisQuotaType.UpcomingDividends,
                CurrentPlan,
                CurrentLimits.UpcomingDividendsPerMonth!.Value,
                UpcomingDividendsUsed);
        }
    }

    /// <summary>
    /// Plan changes are not a client operation on the cloud service.
    /// The interface method is retained as a no-op so callers of the
    /// plan-selection path keep working.
    /// </summary>
    public Task SetPlanAsync(MembershipPlan plan)
        => Task.CompletedTask;
}
