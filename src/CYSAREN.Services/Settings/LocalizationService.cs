using CYSAREN.Domain.Entities;
using System;

namespace CYSAREN.Services.Settings;

public sealed partial class LocalizationService
{
    private static readonly LocalizationService _instance = new();

    /// <summary>Idioma forzado en el flujo actual (p. ej. un informe en otro idioma); null = el de Settings.</summary>
    private static readonly AsyncLocal<AppLanguage?> _languageOverride = new();

    public static LocalizationService Instance => _instance;

    private LocalizationService()
    {
    }

    /// <summary>Idioma activo: el forzado por <see cref="UseLanguage"/> o el de <see cref="SettingsService.Language"/> (es/en/de).</summary>
    public AppLanguage CurrentLanguage => _languageOverride.Value ?? SettingsService.Instance.Language?.Trim().ToLowerInvariant() switch
    {
        "en" => AppLanguage.English,
        "de" => AppLanguage.German,
        _ => AppLanguage.Spanish
    };

    /// <summary>Texto de la clave en el idioma activo; si falta, la propia clave.</summary>
    public string T(string key)
    {
        // Any other enum value reads the Spanish table, as does an unknown Settings value, which
        // CurrentLanguage already maps to Spanish.
        var table = CurrentLanguage switch
        {
            AppLanguage.English => _english,
            AppLanguage.German => _german,
            _ => _spanish
        };
        return table.TryGetValue(key, out var text) ? text : key;
    }

    /// <summary>Fuerza el idioma hasta que se libere el objeto devuelto (vuelve al anterior).</summary>
    public static IDisposable UseLanguage(AppLanguage language)
    {
        // The scope keeps the override that was active before this call. Nested UseLanguage calls
        // therefore unwind to the outer language, not straight back to Settings.
        var scope = new LanguageOverrideScope(_languageOverride.Value);
        // The override lives in an AsyncLocal. It reaches only this async flow and the tasks it
        // starts, not other threads.
        _languageOverride.Value = language;
        return scope;
    }

    private sealed class LanguageOverrideScope : IDisposable
    {
        private readonly AppLanguage? _previous;
        public LanguageOverrideScope(AppLanguage? previous) { _previous = previous; }
        public void Dispose() => _languageOverride.Value = _previous;
    }
}
