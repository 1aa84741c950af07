/*
 * Maps a JSON entitlement row for one account, with plan, status, recharge credits, cancellation
 * and renewal data and billing interval, bound to snake_case field names.
 */
using System.Text.Json.Serialization;

namespace CYSAREN.Services.Accounts.Supabase;

internal sealed class SupabaseEntitlementRow
{
    [JsonPropertyName("account_id")]
    public Guid AccountId { get; set; }

    /// <summary>
    /// Plan and status fall back to "free" and "active" when the JSON omits them.
    /// </summary>
    [JsonPropertyName("plan")]
    public string Plan { get; set; } = "free";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "active";

    [JsonPropertyName("recharge_credits")]
    public int RechargeCredits { get; set; }

    [JsonPropertyName("cancel_at_period_end")]
    public bool CancelAtPeriodEnd { get; set; }

    [JsonPropertyName("renews_at")]
    public DateTimeOffset? RenewsAt { get; set; }

    [JsonPropertyName("billing_interval")]
    public string? BillingInterval { get; set; }
}
