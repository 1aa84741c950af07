using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CYSAREN.Domain.Entities;
using CYSAREN.Services.Accounts;
using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.Communications;
using CYSAREN.Services.Internet;
using CYSAREN.Services.Membership;
using CYSAREN.Services.Settings;
using Xunit;

namespace CYSAREN.Tests;

// Cuentas locales y en la nube (stand-in de Supabase), planes y cuotas, correo de soporte (stand-in de Resend).
[Collection("Services")]
public class AccountTests
{
    /// <summary>
    /// Tests compare AppAccountServices.Account against this instance to tell whether the cloud
    /// account or the local one is active.
    /// </summary>
    private static SupabaseAccountService Cloud => AppAccountServices.Cloud;

    /// <summary>
    /// Internal so other tests can locate files the services write under the "CYSAREN Investor
    /// Suite" folder of a special folder.
    /// </summary>
    internal static string AppFile(Environment.SpecialFolder folder, string name) =>
        Path.Combine(Environment.GetFolderPath(folder), "CYSAREN Investor Suite", name);

    /// <summary>
    /// Holds the saved refresh token: it is written on sign-in and refresh and deleted on sign-out.
    /// </summary>
    private static readonly string SessionFile = AppFile(Environment.SpecialFolder.LocalApplicationData, "session.token");

    /// <summary>Registra una cuenta nueva en la nube (queda con la sesión iniciada).</summary>
    internal static async Task<(string Email, string Username)> SignUpAsync()
    {
        // Eight hex characters from a new GUID make the email and username unique on each call, so
        // repeated runs never collide with an existing account.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var result = await Cloud.SignUpAsync($"ana.{tag}@correo.example", "secreto1", "Ana Pérez", "ana" + tag, "Madrid", termsVersion: "2025-01");
        // Passing Error as the message shows the server's reason if sign-up fails.
        Assert.True(result.Success, result.Error);
        return ($"ana.{tag}@correo.example", "ana" + tag);
    }

    /// <summary>Escribe una fila de plan de pago con la clave de servicio (lo único que puede concederlo).</summary>
    internal static async Task WritePaidRowAsync(Guid account, string plan)
    {
        using var http = new HttpClient();
        // Posts straight to the entitlements REST table instead of going through Cloud, which has
        // no call that grants a plan.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseAppConfig.Default.Url}/rest/v1/entitlements")
        {
            Content = JsonContent.Create(new { account_id = account, plan, status = "active", billing_interval = "year" })
        };
        request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
        // The bearer is the service-role key from the environment, not the signed-in user's access
        // token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Environment.GetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY"));
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task LocalUsers_DefaultPersisted_CoOwnerCreated_DisplayName()
    {
        // With no cloud session, the local singleton is the active account and its current user is
        // the default local user.
        var local = UserService.Instance;
        Assert.Same(local, AppAccountServices.Account);
        Assert.True(local.CurrentUser.IsLocalDefaultUser);

        // The name and tax id carry stray spaces; the file check below expects them saved trimmed.
        var coOwner = await AppAccountServices.Account.CreateUserAsync("  luis gil ", " 87654321X ");
        coOwner.Address = "Calle Mayor 1";
        Assert.True((await local.UpdateUserAsync(coOwner)).Success);
        // Local users have no password sign-in, so this attempt must fail.
        Assert.False((await local.SignInAsync("luis", "clave")).Success);

        // Reads users.json from disk to prove the change was persisted and is not just held in
        // memory.
        var saved = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(AppFile(Environment.SpecialFolder.MyDocuments, "users.json")))!;
        Assert.Contains(saved, u => u.IsLocalDefaultUser && u.Id == local.CurrentUser.Id);
        Assert.Contains(saved, u => u.Id == coOwner.Id && u.Name == "luis gil" && u.TaxId == "87654321X" && u.Address == "Calle Mayor 1");
        // FormatDisplayName trims and title-cases, so " LUIS GIL " becomes "Luis Gil".
        Assert.Equal("Luis Gil", UserService.FormatDisplayName(" LUIS GIL "));
    }

    [Fact]
    public async Task CloudAccount_SignUp_SignIn_RestoreAndRefresh_SignOut()
    {
        try
        {
            var (email, username) = await SignUpAsync();
            Assert.Same(Cloud, AppAccountServices.Account);
            Assert.Equal(username, Cloud.CurrentUser!.Username);
            // Per-account files take "_" plus the user id as a suffix; usage_{id}.json further
            // down is one of them.
            Assert.Equal($"_{Cloud.CurrentUser.Id}", AppAccountServices.CurrentAccountFileSuffix());
            // A second sign-up with the same email is rejected with a message that starts "Ya
            // existe una cuenta".
            Assert.StartsWith("Ya existe una cuenta", (await Cloud.SignUpAsync(email, "secreto1", "Otra", "otra")).Error);

            // Signing out falls back to the local service and deletes the session file.
            await Cloud.SignOutAsync();
            Assert.Same(UserService.Instance, AppAccountServices.Account);
            Assert.False(File.Exists(SessionFile));
            Assert.Equal("Usuario o contraseña incorrectos.", (await Cloud.SignInAsync(username, "otra-clave")).Error);

            var signedIn = await Cloud.SignInAsync(username, "secreto1");
            Assert.True(signedIn.Success, signedIn.Error);
            Assert.Equal(email, signedIn.User!.Email);
            // The session file holds exactly the current refresh token.
            Assert.Equal(Cloud.Session.RefreshToken, File.ReadAllText(SessionFile));

            // Arranque de la app: restaura con el refresh token guardado; después, renovación del token.
            var restored = await AppAccountServices.RestoreSessionAsync();
            Assert.True(restored.Success, restored.Error);
            Assert.Equal(signedIn.User.Id, restored.User!.Id);
            // The old access token is kept so the test can check that refreshing replaced it.
            var access = Cloud.Session.AccessToken;
            Assert.True(await Cloud.RefreshSessionAsync());
            Assert.NotEqual(access, Cloud.Session.AccessToken);
            Assert.Equal(Cloud.Session.RefreshToken, File.ReadAllText(SessionFile));
        }
        finally
        {
            // Signing out even after a failed assertion returns the shared services to the local
            // account for later tests.
            await Cloud.SignOutAsync();
        }
    }

    [Fact]
    public async Task CloudAccount_Profile_Email_Digest_CoOwners_Password()
    {
        try
        {
            var (email, username) = await SignUpAsync();
            Assert.True((await Cloud.UpdateProfileAsync("Ana Pérez Gil", username, "12345678Z", "Calle Mayor 1")).Success);
            Assert.True((await Cloud.UpdateMonthlyDigestPreferenceAsync(false)).Success);
            var coOwner = await Cloud.CreateUserAsync("Luis Gil", "87654321X");
            coOwner.Name = "Luis Gil Soto";
            Assert.True((await Cloud.UpdateUserAsync(coOwner)).Success);
            // The email becomes "nueva." plus the old email; signing in by username later must
            // resolve to this new address.
            Assert.True((await Cloud.ChangeEmailAsync("nueva." + email)).Success);
            Assert.True((await Cloud.RequestPasswordResetAsync("nueva." + email, "https://app.example/reset")).Success);
            // The current access token serves as the reset token here.
            Assert.True((await Cloud.ResetPasswordAsync(Cloud.Session.AccessToken, "clave-nueva")).Success);

            // Todo quedó en el servidor: nueva sesión con el usuario (resuelto al email nuevo) y la clave nueva.
            await Cloud.SignOutAsync();
            var again = await Cloud.SignInAsync(username, "clave-nueva");
            Assert.True(again.Success, again.Error);
            var me = again.User!;
            Assert.Equal(("nueva." + email, "Ana Pérez Gil", "12345678Z", "Calle Mayor 1", false),
                (me.Email, me.Name, me.TaxId, me.Address, me.MonthlyDigestEnabled));
            // Users lists the account holder first, then the co-owner with the edited name.
            Assert.Equal(new[] { "Ana Pérez Gil", "Luis Gil Soto" }, Cloud.Users.Select(u => u.Name));
        }
        finally
        {
            await Cloud.SignOutAsync();
        }
    }

    [Fact]
    public async Task CloudAccount_Checkout_AutoRenew_Delete()
    {
        try
        {
            var (_, username) = await SignUpAsync();
            // Shares Cloud.Session, so entitlement calls use the same user id and token as the
            // account service.
            var entitlements = new RemoteEntitlementService(SupabaseAppConfig.Default, Cloud.Session);
            var (url, error) = await Cloud.CreateCheckoutSessionUrlAsync("premium");
            // url?.StartsWith gives a bool?; Assert.True fails on null as well as on false, and
            // shows error.
            Assert.True(url?.StartsWith("https://"), error);
            await entitlements.RefreshAsync();
            // Creating a checkout session grants nothing by itself: the plan stays Free until a
            // paid row exists.
            Assert.Equal(MembershipPlan.Free, entitlements.CurrentPlan);

            await WritePaidRowAsync(Cloud.Session.UserId, "lite");
            Assert.Equal((true, null), await Cloud.SetAutoRenewAsync(false));
            await entitlements.RefreshAsync();
            // The Lite row plus SetAutoRenewAsync(false) must both show after a refresh.
            Assert.Equal((MembershipPlan.Lite, false), (entitlements.CurrentPlan, entitlements.AutoRenew));

            Assert.Equal((true, null), await Cloud.DeleteAccountAsync());
            await Cloud.SignOutAsync();
            Assert.False((await Cloud.SignInAsync(username, "secreto1")).Success);
        }
        finally
        {
            await Cloud.SignOutAsync();
        }
    }

    [Fact]
    public async Task UsageQuota_RunsOut_MonthlyReset()
    {
        var quota = UsageQuotaService.Instance;
        try
        {
            // With the Free plan and no recharge credits there is no news quota at all, and the
            // message points to the paid plans.
            quota.CurrentPlan = MembershipPlan.Free;
            quota.SetRechargeCreditsBalance(0);
            var free = Assert.Throws<QuotaExceededException>(quota.EnsureNewsQuota);
            Assert.Contains("planes Lite y Premium", free.Message);

            quota.CurrentPlan = MembershipPlan.Lite;
            while (quota.CanRunNewsAnalysis()) quota.RegisterNewsAnalysis();
            var spent = Assert.Throws<QuotaExceededException>(quota.EnsureNewsQuota);
            Assert.Equal((MembershipPlan.Lite, 4, 4), (spent.Plan, spent.Limit, spent.Used));

            // Un mes nuevo pone a cero los contadores guardados y conserva el plan (se relee al volver a la cuenta local).
            await SignUpAsync();
            Assert.Equal(MembershipPlan.Free, quota.CurrentPlan); // ya con los contadores de la cuenta en la nube
            var file = AppFile(Environment.SpecialFolder.MyDocuments, "usage.json");
            // Overwrites the local account's usage.json with a past month (2000-01) and used
            // counters. When the local account is read again after sign-out, Plan 1 comes back as
            // Lite with both counters at zero.
            File.WriteAllText(file, """{"Plan":1,"Year":2000,"Month":1,"NewsAnalysesUsed":4,"AssetAnalysesUsed":3}""");
            await Cloud.SignOutAsync();
            Assert.Equal((MembershipPlan.Lite, 0, 0), (quota.CurrentPlan, quota.NewsAnalysesUsed, quota.AssetAnalysesUsed));
            // The reset is saved as well: the file now carries the current year.
            Assert.Contains($"\"Year\": {DateTime.Now.Year}", File.ReadAllText(file));
        }
        finally
        {
            await Cloud.SignOutAsync();
            // Resets the plan to Free so later tests start from the same state.
            quota.CurrentPlan = MembershipPlan.Free;
        }
    }

    [Fact]
    public async Task UsageQuota_FollowsTheAccountInUse()
    {
        var quota = UsageQuotaService.Instance;
        try
        {
            quota.CurrentPlan = MembershipPlan.Lite;
            quota.RegisterNewsAnalysis();
            // Kept so the test can check that the local counters come back unchanged after the
            // cloud session ends.
            var local = (quota.NewsAnalysesUsed, quota.PortfolioAnalysesUsed);

            // La cuenta en la nube tiene sus propios contadores (usage_{id}.json): no hereda los locales.
            await SignUpAsync();
            Assert.Equal((MembershipPlan.Free, 0), (quota.CurrentPlan, quota.NewsAnalysesUsed));
            quota.RegisterPortfolioAnalysis();
            // The cloud account's counters go to usage_{id}.json, separate from the local
            // usage.json.
            Assert.Contains("\"PortfolioAnalysesUsed\": 1", File.ReadAllText(AppFile(Environment.SpecialFolder.MyDocuments, $"usage_{Cloud.Session.UserId}.json")));

            await Cloud.SignOutAsync();
            Assert.Equal((MembershipPlan.Lite, local), (quota.CurrentPlan, (quota.NewsAnalysesUsed, quota.PortfolioAnalysesUsed)));
        }
        finally
        {
            await Cloud.SignOutAsync();
            quota.CurrentPlan = MembershipPlan.Free;
        }
    }

    [Fact]
    public async Task RemoteEntitlements_FreeUntilPaidRow_UsageCounted_TokenRenewedOn401()
    {
        try
        {
            await SignUpAsync();
            var remote = new RemoteEntitlementService(SupabaseAppConfig.Default, Cloud.Session);
            await remote.RefreshAsync();
            Assert.Equal(MembershipPlan.Free, remote.CurrentPlan);
            // Free has no asset-analysis quota, so the check throws before any paid row exists.
            Assert.Throws<QuotaExceededException>(remote.EnsureAssetQuota);

            await WritePaidRowAsync(Cloud.Session.UserId, "premium");
            // An invalid token makes the next request fail with 401; the changed token afterwards
            // shows RefreshAsync renewed it and retried.
            Cloud.Session.AccessToken = "token-caducado";
            await remote.RefreshAsync();
            Assert.NotEqual("token-caducado", Cloud.Session.AccessToken);
            // The paid row was written with billing_interval "year", so IsAnnualBilling is true.
            Assert.Equal((MembershipPlan.Premium, true), (remote.CurrentPlan, remote.IsAnnualBilling));

            remote.RegisterAssetAnalysis();
            // Polls up to 50 refreshes until the server count reads 1, rather than assuming the
            // registration is visible at once.
            for (var i = 0; i < 50 && remote.AssetAnalysesUsed != 1; i++) await remote.RefreshAsync();
            Assert.Equal(1, remote.AssetAnalysesUsed);
            // The period ends on the first day of the next UTC month; for example, usage in March
            // ends on April 1.
            Assert.Equal(new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).AddMonths(1), remote.UsagePeriodEnd);
        }
        finally
        {
            await Cloud.SignOutAsync();
        }
    }

    [Fact]
    public async Task SupportRequest_ThroughResend_ErrorWithoutKey_Internet()
    {
        string[] names = ["RESEND_API_KEY", "RESEND_FROM_EMAIL", "SUPPORT_EMAIL"];
        // Environment variables are process-wide, so the previous values are saved here and
        // restored in finally.
        var previous = names.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            // With every variable cleared, sending fails and the error names RESEND_API_KEY.
            foreach (var name in names) Environment.SetEnvironmentVariable(name, null);
            var (ok, error) = await SupportRequestService.SendAsync("Ana", "ana@correo.example", "Duda", "Hola\nequipo");
            Assert.False(ok);
            Assert.Contains("RESEND_API_KEY", error);

            Environment.SetEnvironmentVariable("RESEND_API_KEY", "re_standin");
            Environment.SetEnvironmentVariable("RESEND_FROM_EMAIL", "CYSAREN <app@cysaren.example>");
            Assert.Equal((true, null), await SupportRequestService.SendAsync("Ana", "ana@correo.example", "Duda", "Hola\nequipo"));

            // A support address with no domain fails, and the error ends with that value followed
            // by a period.
            Environment.SetEnvironmentVariable("SUPPORT_EMAIL", "soporte-sin-dominio");
            (ok, error) = await SupportRequestService.SendAsync("Ana", null, "Duda", "Hola");
            Assert.False(ok);
            Assert.EndsWith("soporte-sin-dominio.", error);
            Assert.StartsWith("Resend 401", (await EmailSenderService.Instance.SendAsync("", "app@cysaren.example", "a@b.example", "x", "<p>x</p>")).error);

            Assert.True(await InternetService.Instance.CheckConnectionAsync());
        }
        finally
        {
            for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], previous[i]);
        }
    }
}
