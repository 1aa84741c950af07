using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.Settings;

namespace CYSAREN.Services.Accounts;

/// <summary>
/// Cuenta en uso en la aplicación: la local (<see cref="UserService"/>) hasta que la cuenta en
/// la nube (<see cref="Cloud"/>) inicia sesión o restaura la sesión guardada. El refresh token
/// de la nube se guarda en disco cada vez que cambia y se borra al cerrar sesión.
/// </summary>
public static class AppAccountServices
{
    /// <summary>
    /// Fixed path under local application data. The folder is created on the first write.
    /// </summary>
    private static readonly string SessionFileName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CYSAREN Investor Suite",
        "session.token");

    /// <summary>
    /// Built on first use of this class, so the token-saving handler is attached before any sign-in
    /// or restore.
    /// </summary>
    private static readonly SupabaseAccountService _cloud = CreateCloud();

    /// <summary>Cuenta en la nube (Supabase) de la aplicación.</summary>
    public static SupabaseAccountService Cloud => _cloud;

    /// <summary>Cuenta en uso; nunca null.</summary>
    public static IAccountService Account =>
        _cloud.CurrentUser is not null ? _cloud : UserService.Instance;

    /// <summary>Sufijo de los ficheros por cuenta: vacío para la local, <c>_{id}</c> para la nube.</summary>
    public static string CurrentAccountFileSuffix() =>
        _cloud.CurrentUser is { } user ? $"_{user.Id}" : string.Empty;

    /// <summary>Restaura la sesión en la nube con el refresh token guardado.</summary>
    public static Task<AccountResult> RestoreSessionAsync() =>
        _cloud.RestoreSessionAsync(File.Exists(SessionFileName) ? File.ReadAllText(SessionFileName).Trim() : string.Empty);

    private static SupabaseAccountService CreateCloud()
    {
        var session = new SupabaseSession();
        session.RefreshTokenChanged += () =>
        {
            try
            {
                // An empty token means the session ended. Deleting the file stops the next start
                // from restoring it, and File.Delete does nothing when the file is absent.
                if (string.IsNullOrEmpty(session.RefreshToken))
                {
                    File.Delete(SessionFileName);
                    return;
                }

                // The folder must exist first, because WriteAllText fails when the directory is
                // missing.
                Directory.CreateDirectory(Path.GetDirectoryName(SessionFileName)!);
                File.WriteAllText(SessionFileName, session.RefreshToken);
            }
            catch (Exception ex)
            {
                // A failed save is only logged, so a disk error never interrupts sign-in or
                // sign-out.
                Console.WriteLine("⚠️ No se pudo guardar la sesión: " + ex.Message);
            }
        };
        return new SupabaseAccountService(SupabaseAppConfig.Default, session);
    }
}
