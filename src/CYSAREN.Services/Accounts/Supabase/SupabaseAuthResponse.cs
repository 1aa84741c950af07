using System;
using System.Text.Json.Serialization;

namespace CYSAREN.Services.Accounts.Supabase;

/// <summary>
/// Response shape for <c>POST /auth/v1/token</c> (both grant_type=password and
/// grant_type=refresh_token).
/// </summary>
internal sealed class SupabaseAuthResponse
{
    /// <summary>
    /// Nullable so a reply without tokens still deserializes; callers must check before use.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("user")]
    public SupabaseAuthUser? User { get; set; }
}

/// <summary>
/// The nested <c>user</c> object inside <see cref="SupabaseAuthResponse"/>. Only
/// <see cref="Id"/> and <see cref="Email"/> are used; the rest of GoTrue's payload
/// is not needed for this app.
/// </summary>
internal sealed class SupabaseAuthUser
{
    /// <summary>
    /// A missing id leaves Guid.Empty; an id that is not a GUID makes deserialization throw.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
}
