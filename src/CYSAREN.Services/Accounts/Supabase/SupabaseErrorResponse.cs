using System.Text.Json.Serialization;

namespace CYSAREN.Services.Accounts.Supabase;

/// <summary>Cuerpo de error de Supabase: GoTrue usa <c>error_description</c> o <c>msg</c>; PostgREST, <c>message</c>.</summary>
internal sealed class SupabaseErrorResponse
{
    /// <summary>
    /// Each field is optional; a body fills only the field its service uses, and the other two stay
    /// null.
    /// </summary>
    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
