/*
 * JSON shape of one portfolio co-owner row. The attributes map snake_case columns such as
 * account_id and tax_id to properties. Strings stay empty when a field is absent from the payload.
 */
using System.Text.Json.Serialization;

namespace CYSAREN.Services.Accounts.Supabase;

/// <summary>Fila de <c>public.portfolio_owners</c> (co-owner vinculado a la cuenta logueada).</summary>
internal sealed class SupabasePortfolioOwnerRow
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("account_id")]
    public Guid AccountId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("tax_id")]
    public string TaxId { get; set; } = string.Empty;

    [JsonPropertyName("address")]
    public string Address { get; set; } = string.Empty;
}
