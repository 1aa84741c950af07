/*
 * Process-wide settings singleton that reads settings.json from the user's Documents folder when
 * first used. Property setters only change memory. Notify writes every persisted field back
 * through Save, then raises SettingsChanged. Load and Save catch every exception and only log it,
 * so a bad or unwritable file never stops the app. Adding a setting means touching the property,
 * PersistedSettings, Load and Save together.
 */
using System;
using System.IO;
using System.Text.Json;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.Settings;

public sealed class SettingsService
{
    /// <summary>
    /// Created on first access to Instance, and its constructor runs Load, so the values are
    /// already loaded when any caller reads them.
    /// </summary>
    private static readonly SettingsService _instance = new();

    private readonly string _configPath;

    public static SettingsService Instance => _instance;

    /// <summary>
    /// These initial values stay in effect when settings.json is missing, unreadable or holds only
    /// "null".
    /// </summary>
    public bool DarkMode { get; set; } = true;
    public string Language { get; set; } = "es";
    public string Currency { get; set; } = "EUR";
    public bool AutoUpdatePrices { get; set; } = true;
    public bool UseInternet { get; set; } = true;
    public string MarketProvider { get; set; } = "Yahoo";

    /// <summary>
    /// Escala global de la interfaz (multiplicador de tamaño de fuente), p.ej. 1 = tamaño normal,
    /// 1.15 = +15%, 0.8 = -20%. Persistido en settings.json junto con el resto de ajustes.
    /// </summary>
    public double UiZoom { get; set; } = 1.0;

    private SettingsService()
    {
        _configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "CYSAREN Investor Suite",
            "settings.json"
        );

        Load();
    }

    public bool DisclaimerAccepted { get; set; }

    public event Action? SettingsChanged;

    /// <summary>
    /// Save runs first, and the event fires even if Save failed, because that failure is only
    /// logged.
    /// </summary>
    public void Notify()
    {
        Save();

        SettingsChanged?.Invoke();
    }
/// <summary>
/// Public, so it can be called again to reload from disk. Each successful call overwrites every
/// persisted property.
/// </summary>
public void Load()
    {
        try
        {
            if (!File.Exists(_configPath))
                return;

            var json =
                File.ReadAllText(_configPath);

            var data =
                JsonSerializer.Deserialize<PersistedSettings>(json);

            if (data == null)
                return;

            DarkMode = data.DarkMode;
            // A blank or whitespace language falls back to "es", which LocalizationService would
            // also treat as Spanish.
            Language = string.IsNullOrWhiteSpace(data.Language)
                ? "es"
                : data.Language;
            Currency = data.Currency;
            AutoUpdatePrices = data.AutoUpdatePrices;
            UseInternet = data.UseInternet;
            MarketProvider = data.MarketProvider;
            DisclaimerAccepted = data.DisclaimerAccepted;
            // Zero or negative zoom cannot scale fonts, so it becomes 1.0. For example, 0 or −0.5
            // both load as 1.0.
            UiZoom = data.UiZoom > 0 ? data.UiZoom : 1.0;
        }
        catch (Exception ex)
        {
            // Malformed JSON throws inside Deserialize, before any property is assigned, so the
            // defaults or the previously loaded values are kept.
            Console.WriteLine($"⚠️ No se pudo cargar settings.json: {ex.Message}");
        }
    }

    public void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_configPath);

            // Creates the "CYSAREN Investor Suite" folder on first save so that WriteAllText does
            // not fail on a fresh machine.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var data = new PersistedSettings
            {
                DarkMode = DarkMode,
                Language = Language,
                Currency = Currency,
                AutoUpdatePrices = AutoUpdatePrices,
                UseInternet = UseInternet,
                MarketProvider = MarketProvider,
                DisclaimerAccepted = DisclaimerAccepted,
                UiZoom = UiZoom
            };

            var json =
                JsonSerializer.Serialize(
                    data,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

            File.WriteAllText(
                _configPath,
                json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ No se pudo guardar settings.json: {ex.Message}");
        }
    }

    /// <summary>
    /// Serialized mirror of the settings. Its initial values match SettingsService's, so any key
    /// missing from an older file keeps the same default on load.
    /// </summary>
    private sealed class PersistedSettings
    {
        public bool DisclaimerAccepted { get; set; }
        public bool DarkMode { get; set; } = true;
        public string Language { get; set; } = "es";
        public string Currency { get; set; } = "EUR";
        public bool AutoUpdatePrices { get; set; } = true;
        public bool UseInternet { get; set; } = true;
        public string MarketProvider { get; set; } = "Yahoo";
        public double UiZoom { get; set; } = 1.0;
    }
}
