namespace CYSAREN.Services.Accounts.Supabase;

/// <summary>
/// Project URL and public anon (publishable) key for the Supabase backend. Row access
/// is enforced server-side (Row Level Security), not by this key.
/// </summary>
public static class SupabaseAppConfig
{
    // Publishable key (the anon/publishable key IS meant to live in the client —
    // RLS enforces row access, not this key).
    public static readonly SupabaseConfig Default = new(
        url: "https://project-ref.example",
        publishableKey: "YOUR_SUPABASE_PUBLISHABLE_KEY");
}
