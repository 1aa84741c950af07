namespace CYSAREN.Services.Accounts.Supabase;

/// <summary>
/// Supabase project settings used by <see cref="SupabaseAccountService"/>.
/// </summary>
public sealed class SupabaseConfig
{
    public string Url { get; }
    public string PublishableKey { get; }

    public SupabaseConfig(string url, string publishableKey)
    {
        // All trailing slashes are stripped so appended paths like "/auth/v1/token" never double
        // the slash.
        Url = url.TrimEnd('/');
        PublishableKey = publishableKey;
    }
}
