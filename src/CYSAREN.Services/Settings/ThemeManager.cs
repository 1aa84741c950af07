/*
 * Maps the persisted DarkMode setting onto Avalonia's requested theme variant. ToggleTheme flips
 * the setting, applies it, then persists and broadcasts it through SettingsService.Notify.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace CYSAREN.Services.Settings;

public sealed class ThemeManager
{
    private static readonly ThemeManager _instance = new();

    public static ThemeManager Instance => _instance;

    private ThemeManager()
    {
    }

    public bool IsDark => SettingsService.Instance.DarkMode;

    public void ApplyTheme()
    {
        // With no Avalonia Application yet, there is nothing to theme.
        if (Application.Current == null)
            return;

        try
        {
            Application.Current.RequestedThemeVariant = IsDark ? ThemeVariant.Dark : ThemeVariant.Light;
        }
        catch (Exception)
        {
        }
    }

    public void ToggleTheme()
    {
        SettingsService.Instance.DarkMode = !SettingsService.Instance.DarkMode;

        ApplyTheme();

        SettingsService.Instance.Notify();
    }
}
