/*
 * Tests for shared singleton services: settings persistence and change events with theme
 * switching, cloud preferences and allocation targets for a newly signed-up account, market status
 * text against the local clock, and translations under a scoped language override. The class
 * belongs to the "Services" collection, so its tests run one at a time. Each test puts shared
 * state back in a finally block.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using CYSAREN.Services.Accounts;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.AiServices;
using CYSAREN.Services.Settings;
using CYSAREN.Services.SystemServices;
using Xunit;

namespace CYSAREN.Tests;

// Ajustes, tema, preferencias en la nube, objetivos de reparto, estado del mercado e idioma.
[Collection("Services")]
public class SettingsTests
{
    [AvaloniaFact]
    public void Settings_SaveLoadNotify_ThemeToggle()
    {
        var settings = SettingsService.Instance;
        var dark = settings.DarkMode;
        var changes = 0;
        Action counter = () => changes++;
        settings.SettingsChanged += counter;
        try
        {
            ThemeManager.Instance.ToggleTheme();
            // ToggleTheme must flip DarkMode and raise SettingsChanged exactly once.
            Assert.Equal((!dark, 1), (settings.DarkMode, changes));
            Assert.Equal(dark ? ThemeVariant.Light : ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
            settings.DarkMode = dark;
            ThemeManager.Instance.ApplyTheme();
            Assert.Equal(dark ? ThemeVariant.Dark : ThemeVariant.Light, Application.Current.RequestedThemeVariant);
            // Leaves DarkMode at the opposite of its starting value, so the Load check below can
            // tell saved values from overwritten ones.
            settings.DarkMode = !dark;

            settings.Currency = "USD";
            settings.UiZoom = 1.15;
            settings.Notify();
            settings.Currency = "EUR";
            settings.UiZoom = 0.5;
            settings.DarkMode = dark;
            settings.Load();
            // Load returns USD, 1.15 and the flipped dark mode rather than EUR, 0.5 and the
            // original mode, so the state in place when Notify ran is what Load reads back. A
            // count of 2 allows exactly one more SettingsChanged after the toggle across Notify,
            // the overwrites and Load.
            Assert.Equal(("USD", 1.15, !dark, 2), (settings.Currency, settings.UiZoom, settings.DarkMode, changes));
        }
        finally
        {
            // Unsubscribes the counter and saves the original dark mode, EUR and zoom 1.0, so the
            // test values are not left behind for later tests.
            settings.SettingsChanged -= counter;
            settings.DarkMode = dark;
            settings.Currency = "EUR";
            settings.UiZoom = 1.0;
            settings.Save();
        }
    }

    [Fact]
    public async Task UserPreferences_SetAndSetMany_ReachTheCloudRow()
    {
        try
        {
            await AccountTests.SignUpAsync();
            var (id, token) = (AppAccountServices.Cloud.Session.UserId, AppAccountServices.Cloud.Session.AccessToken);
            var prefs = UserPreferencesService.Instance;
            await prefs.SetAsync(id, token, GuidedTourDefinition.StateKey, "pending");
            await prefs.SetManyAsync(id, token, new Dictionary<string, string> { [GuidedTourDefinition.StepKey] = "3", ["tema"] = "oscuro" });
            // The literal "TOUR.STEP" must match GuidedTourDefinition.StepKey, so this also fixes
            // that key's value.
            Assert.Equal("3", await prefs.GetAsync(id, token, "TOUR.STEP"));

            Assert.Equal("pending", await prefs.GetAsync(id, token, GuidedTourDefinition.StateKey));
        }
        finally
        {
            await AppAccountServices.Cloud.SignOutAsync();
        }
    }

    [Fact]
    public async Task AllocationTargets_LocalCache_AndCloudRow()
    {
        var localId = UserService.Instance.CurrentUser.Id;
        // The local user is passed an empty token, and the value is read back through ForAccount
        // for the same id.
        AllocationTargetsService.Instance.SetAll(new Dictionary<AssetType, decimal> { [AssetType.Stock] = 60m, [AssetType.Bond] = 40m }, localId, "");
        Assert.Equal(60m, AllocationTargetsService.ForAccount(localId, "").Load(localId, "")[AssetType.Stock]);
        try
        {
            await AccountTests.SignUpAsync();
            var (id, token) = (AppAccountServices.Cloud.Session.UserId, AppAccountServices.Cloud.Session.AccessToken);
            var targets = AllocationTargetsService.Instance;
            var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CYSAREN Investor Suite", $"allocation-targets_{id}.json");
            targets.SetAll(new Dictionary<AssetType, decimal> { [AssetType.ETF] = 70m }, id, token);
            targets.SetAll(new Dictionary<AssetType, decimal> { [AssetType.ETF] = 80m, [AssetType.Crypto] = 5m }, id, token);
            // The cache file is deleted before Load, so the 80 and 5 must come from the cloud row.
            // Load must then write the cache again, which the next assertion checks.
            File.Delete(cache);
            // Stock was never set for this account, so GetTarget returns 0 for it.
            Assert.Equal((80m, 5m, 0m), (targets.Load(id, token)[AssetType.ETF], targets.GetTarget(AssetType.Crypto), targets.GetTarget(AssetType.Stock)));
            Assert.True(File.Exists(cache));
        }
        finally
        {
            await AppAccountServices.Cloud.SignOutAsync();
        }
    }

    [Fact]
    public void MarketStatus_OpenOnWeekdaysFromNineToHalfPastFive()
    {
        var now = DateTime.Now;
        // Open means Monday to Friday, from 9:00 to 17:30 local time, both ends included.
        var open = now.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)
                   && now.TimeOfDay >= new TimeSpan(9, 0, 0) && now.TimeOfDay <= new TimeSpan(17, 30, 0);
        Assert.Equal(open ? "Abierto" : "Cerrado", MarketStatusService.Instance.StatusText);
    }

    [Fact]
    public void Localization_SettingAndScopedOverride_AiInstruction()
    {
        var settings = SettingsService.Instance;
        var language = settings.Language;
        var l = LocalizationService.Instance;
        try
        {
            settings.Language = "en";
            Assert.Equal("Tax report 2024", string.Format(l.T("PortfolioReport.FiscalTitle"), 2024));
            // Inside this scope German replaces the language set above. After the scope is
            // disposed, CurrentLanguage is English again.
            using (LocalizationService.UseLanguage(AppLanguage.German))
            {
                Assert.Equal("Steuerbericht 2024", string.Format(l.T("PortfolioReport.FiscalTitle"), 2024));
                // Called with no argument, NarrativeInstruction follows the active scoped
                // language. The call below shows that an explicit language takes precedence.
                Assert.StartsWith("\n\nWICHTIG:", AiPromptLanguage.NarrativeInstruction());
            }
            Assert.Equal(AppLanguage.English, l.CurrentLanguage);
            Assert.StartsWith("\n\nIMPORTANTE:", AiPromptLanguage.NarrativeInstruction(AppLanguage.Spanish));
        }
        finally
        {
            // Puts back the user's language so later tests do not run in English.
            settings.Language = language;
        }
    }
}
