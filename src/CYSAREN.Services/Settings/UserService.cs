/*
 * Local user store. On first use it loads users.json from the Documents folder, makes sure one
 * local default user exists and selects it as CurrentUser. CreateUser and UpdateUserAsync change
 * the in-memory list and then rewrite the whole file through Save. The IAccountService members
 * return completed tasks, and sign-in or sign-up always fail for local accounts. Unlike
 * SettingsService, file and JSON errors are not caught here.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Services.Accounts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CYSAREN.Services.Settings;

public sealed class UserService : IAccountService
{
    /// <summary>
    /// Same folder as settings.json, so both files live side by side.
    /// </summary>
    private static readonly string FileName =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments),
            "CYSAREN Investor Suite",
            "users.json");

    private static readonly UserService _instance = new();

    /// <summary>
    /// Shared by Load and Save, so reading and writing use the same JSON options.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    public static UserService Instance => _instance;

    /// <summary>
    /// Only Load assigns this, and always to the local default user.
    /// </summary>
    public User CurrentUser { get; private set; } = null!;

    public List<User> Users { get; } = new();

    private UserService()
    {
        Load();
    }

    private void Load()
    {
        // Cleared first so that a reload never duplicates users already in memory.
        Users.Clear();

        if (File.Exists(FileName))
        {
            string json = File.ReadAllText(FileName);

            var users =
                JsonSerializer.Deserialize<List<User>>(
                    json,
                    _jsonOptions);

            // A file containing "null" leaves the list empty, and the local user is then created
            // below.
            if (users != null)
                Users.AddRange(users);
        }

        // Usuario local persistente.
        var localUser = Users.FirstOrDefault(u => u.IsLocalDefaultUser);

        // If no user is flagged as the local default, one is created and saved at once, so the
        // file exists afterwards. If several are flagged, the first one found is used.
        if (localUser == null)
        {
            localUser = new User
            {
                Name = "Usuario local",
                IsLocalDefaultUser = true
            };

            Users.Add(localUser);

            Save();
        }

        CurrentUser = localUser;
    }

    /// <summary>
    /// Rewrites the entire list. Callers must change Users before calling this.
    /// </summary>
    public void Save()
    {
        string json =
            JsonSerializer.Serialize(
                Users,
                _jsonOptions);

        string? directory =
            Path.GetDirectoryName(FileName);

        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        File.WriteAllText(
            FileName,
            json);
    }

    /// <summary>
    /// Crea un usuario con la misma persistencia que el resto de usuarios.
    /// </summary>
    public User CreateUser(string name, string taxId = "")
    {
        // Name and tax id are stored trimmed, so "  Ana " is kept as "Ana".
        var user = new User { Name = name.Trim(), TaxId = taxId.Trim() };
        Users.Add(user);
        Save();
        return user;
    }

    /// <summary>
    /// Exposes the same list as read-only through the interface, so changes made here are visible
    /// there.
    /// </summary>
    IReadOnlyList<User> IAccountService.Users => Users;

    public Task<User> CreateUserAsync(string name, string taxId = "")
        => Task.FromResult(CreateUser(name, taxId));

    /// <summary>Copia los datos editables sobre el usuario guardado con el mismo id y guarda.</summary>
    public Task<AccountResult> UpdateUserAsync(User user)
    {
        // Matched by Id. Only Name, TaxId and Address are copied, and the stored instance is
        // returned rather than the argument.
        var stored = Users.FirstOrDefault(u => u.Id == user.Id);
        if (stored == null)
            return Task.FromResult(AccountResult.Fail("Usuario no encontrado."));

        stored.Name = user.Name;
        stored.TaxId = user.TaxId;
        stored.Address = user.Address;
        Save();
        return Task.FromResult(AccountResult.Ok(stored));
    }

    /// <summary>Las cuentas locales no inician sesión: eso lo hace la cuenta en la nube.</summary>
    public Task<AccountResult> SignInAsync(string username, string password)
        => Task.FromResult(AccountResult.Fail("La cuenta local no inicia sesión; usa una cuenta en la nube."));

    public Task<AccountResult> SignUpAsync(string email, string password, string name, string username, string place = "")
        => Task.FromResult(AccountResult.Fail("La cuenta local no se registra; usa una cuenta en la nube."));

    /// <summary>
    /// Local accounts have no session, so there is nothing to end.
    /// </summary>
    public Task SignOutAsync() => Task.CompletedTask;

    /// <summary>
    /// Title-cases with Spanish culture rules after lowercasing. The lowercasing is needed because
    /// ToTitleCase leaves fully uppercase words unchanged: "  MESA azul " becomes "Mesa Azul", and
    /// null or blank input becomes an empty string.
    /// </summary>
    public static string FormatDisplayName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        var culture = CultureInfo.GetCultureInfo("es-ES");

        return culture.TextInfo.ToTitleCase(
            name.Trim().ToLower(culture));
    }
}
