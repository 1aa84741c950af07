/*
 * Holds a session's tokens, user id and email in memory; it counts as signed in only when the user
 * id is non-empty and an access token is set.
 */
namespace CYSAREN.Services.Accounts.Supabase;

public sealed class SupabaseSession
{
    private string _refreshToken = string.Empty;

    public string AccessToken { get; set; } = string.Empty;

    public string RefreshToken
    {
        get => _refreshToken;
        // Null is stored as empty, and the event fires only on a real change, so Clear raises it
        // only when a token was set.
        set
        {
            var normalized = value ?? string.Empty;
            if (_refreshToken == normalized)
                return;

            _refreshToken = normalized;
            RefreshTokenChanged?.Invoke();
        }
    }

    public event Action? RefreshTokenChanged;

    public Guid UserId { get; set; } = Guid.Empty;

    public string Email { get; set; } = string.Empty;

    public bool IsSignedIn
        => UserId != Guid.Empty && !string.IsNullOrEmpty(AccessToken);

    public void Clear()
    {
        AccessToken = string.Empty;
        RefreshToken = string.Empty;
        UserId = Guid.Empty;
        Email = string.Empty;
    }
}
