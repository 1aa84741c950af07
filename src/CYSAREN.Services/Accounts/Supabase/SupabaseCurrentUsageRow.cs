/*
 * Maps a JSON row of current usage, with a nullable period window and four per-kind usage counts,
 * bound to snake_case field names by System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace CYSAREN.Services.Accounts.Supabase;

internal sealed class SupabaseCurrentUsageRow
{
    [JsonPropertyName("period_start")]
    public DateTime? PeriodStart { get; set; }

    [JsonPropertyName("period_end")]
    public DateTime? PeriodEnd { get; set; }

    /// <summary>
    /// These counts stay zero when the JSON omits the field.
    /// </summary>
    [JsonPropertyName("asset_analyses_used")]
    public int AssetAnalysesUsed { get; set; }

    [JsonPropertyName("portfolio_analyses_used")]
    public int PortfolioAnalysesUsed { get; set; }

    [JsonPropertyName("news_analyses_used")]
    public int NewsAnalysesUsed { get; set; }

    [JsonPropertyName("upcoming_dividends_used")]
    public int UpcomingDividendsUsed { get; set; }
}
