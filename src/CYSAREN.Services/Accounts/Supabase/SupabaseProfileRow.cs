/*
 * JSON shape of one profile row, with the attributes mapping its snake_case column names to
 * properties.
 */
using System.Text.Json.Serialization;

namespace CYSAREN.Services.Accounts.Supabase;

/// <summary>Fila de <c>public.profiles</c> (datos de la cuenta logueada).</summary>
internal sealed class SupabaseProfileRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("tax_id")]
    public string TaxId { get; set; } = string.Empty;

    [JsonPropertyName("address")]
    public string Address { get; set; } = string.Empty;

    [JsonPropertyName("is_owner_account")]
    public bool IsOwnerAccount { get; set; }

    /// <summary>
    /// Nullable, so a missing or null monthly_digest_enabled stays distinguishable from an explicit
    /// false.
    /// </summary>
    [JsonPropertyName("monthly_digest_enabled")]
    public bool? MonthlyDigestEnabled { get; set; }
}
