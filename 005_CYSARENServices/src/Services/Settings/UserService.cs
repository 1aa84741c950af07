using CYSAREN.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CYSAREN.Services.Settings;

public sealed class UserService
{
    private static readonly string FileName =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments),
            "CYSAREN Investor Suite",
            "users.json");

    private static readonly UserService _instance = new();

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    public static UserService Instance => _instance;

    public User CurrentUser { get; private set; } = null!;

    public List<User> Users { get; } = new();

    private UserService()
    {
        Load();
    }

    private void Load()
    {
        Users.Clear();

        if (File.Exists(FileName))
        {
            string json = File.ReadAllText(FileName);

            var users =
                JsonSerializer.Deserialize<List<User>>(
                    json,
                    _jsonOptions);

            if (users != null)
                Users.AddRange(users);
        }

        // Usuario local persistente.
        var localUser = Users.FirstOrDefault(u => u.IsLocalDefaultUser);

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
        var user = new User { Name = name.Trim(), TaxId = taxId.Trim() };
        Users.Add(user);
        Save();
        return user;
    }

    public static string FormatDisplayName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        var culture = CultureInfo.GetCultureInfo("es-ES");

        return culture.TextInfo.ToTitleCase(
            name.Trim().ToLower(culture));
    }
}
