using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.Accounts.Supabase;

/// <summary>
/// <see cref="IAccountService"/> backed by Supabase (GoTrue auth + PostgREST), talking to
/// the API directly over HTTP — no Supabase .NET SDK required.
///
/// Co-owners (Titular secundario / usufructuario) do not use Supabase Auth — they are stored
/// in <c>public.portfolio_owners</c>, linked to the signed-in account. This class keeps a local
/// in-memory cache of them.
/// </summary>
public sealed class SupabaseAccountService : IAccountService
{
    private readonly HttpClient _http;
    private readonly SupabaseConfig _config;
    private readonly SupabaseSession _session;
    private User? _currentUser;

    /// <summary>Co-owners (filas de <c>public.portfolio_owners</c>) asociados a la cuenta logueada.</summary>
    private readonly List<User> _coOwners = new();

    /// <summary>
    /// One HttpClient per service, reused for every request. Every request carries the publishable
    /// key in the apikey header, and user calls add a Bearer token on top.
    /// </summary>
    public SupabaseAccountService(SupabaseConfig config, SupabaseSession session)
    {
        _config = config;
        _session = session;
        // A request that runs past 20 seconds throws. Each public method that catches exceptions
        // reports it as a connection failure.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.Add("apikey", config.PublishableKey);
    }

    /// <summary>
    /// Null until sign-in, restore, or a signup that returns a session. SignOutAsync resets it.
    /// </summary>
    public User? CurrentUser => _currentUser;
    public SupabaseSession Session => _session;

    /// <summary>Titular (la cuenta logueada) seguido de sus co-owners; vacío si no hay sesión.</summary>
    public IReadOnlyList<User> Users => _currentUser is null
        ? Array.Empty<User>()
        : new[] { _currentUser }.Concat(_coOwners).ToList();

    /// <summary>
    /// Inserta un co-owner como fila de <c>public.portfolio_owners</c> vinculada a la
    /// cuenta logueada y lo añade a la caché local.
    /// </summary>
    public async Task<User> CreateUserAsync(string name, string taxId = "")
    {
        var request = new HttpRequestMessage(HttpMethod.Post,
            $"{_config.Url}/rest/v1/portfolio_owners")
        {
            Content = JsonContent.Create(new
            {
                account_id = _session.UserId,
                name,
                tax_id = taxId
            })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
        // return=representation makes PostgREST send back the inserted row, so the id assigned by
        // the server can be used.
        request.Headers.Add("Prefer", "return=representation");

        // Unlike the other calls, this one throws on failure instead of returning an
        // AccountResult.
        var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                TranslateSignUpError(await SafeReadErrorAsync(response)));
        }

        var rows = await response.Content.ReadFromJsonAsync<SupabasePortfolioOwnerRow[]>();
        var created = rows?.FirstOrDefault();
        // If the response holds no row, a new random id is used instead of the server's.
        var user = new User
        {
            Id = created?.Id ?? Guid.NewGuid(),
            Name = name,
            TaxId = taxId,
            IsRegistered = false,
            IsLocalDefaultUser = false
        };
        _coOwners.Add(user);
        return user;
    }

    /// <summary>
    /// Actualiza el titular (la cuenta logueada) a través de su fila <c>profiles</c>;
    /// un co-owner se actualiza por sus columnas (<c>name</c>, <c>tax_id</c>) en
    /// <c>portfolio_owners</c>.
    /// </summary>
    public async Task<AccountResult> UpdateUserAsync(User user)
    {
        // The account holder lives in profiles and co-owners in portfolio_owners, so the route
        // depends on the id. The current username is sent back unchanged.
        if (_currentUser is not null && user.Id == _currentUser.Id)
        {
            return await UpdateProfileAsync(user.Name, _currentUser.Username, user.TaxId, user.Address);
        }

        try
        {
            // The id=eq filter limits the PATCH to that row. Only name and tax id are sent for
            // co-owners.
            var request = new HttpRequestMessage(HttpMethod.Patch,
                $"{_config.Url}/rest/v1/portfolio_owners?id=eq.{user.Id}")
            {
                Content = JsonContent.Create(new { name = user.Name, tax_id = user.TaxId })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return AccountResult.Fail(TranslateSignUpError(await SafeReadErrorAsync(response)));
            }

            // The cache is updated only after the server accepts the change. The user passed in is
            // returned as given.
            var cached = _coOwners.FirstOrDefault(u => u.Id == user.Id);
            if (cached is not null)
            {
                cached.Name = user.Name;
                cached.TaxId = user.TaxId;
            }
            return AccountResult.Ok(user);
        }
        catch (Exception ex)
        {
            return AccountResult.Fail("No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <summary>
    /// No-op: el estado vive en Supabase, no en disco. Se mantiene por la interfaz.
    /// </summary>
    public void Save() { }

    /// <summary>Carga los co-owners de la cuenta logueada con el token persistido.</summary>
    private async Task RefreshCoOwnersAsync()
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get,
                $"{_config.Url}/rest/v1/portfolio_owners?account_id=eq.{_session.UserId}&select=*");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

            var response = await _http.SendAsync(request);
            // On an error status the cached co-owners are kept.
            if (!response.IsSuccessStatusCode) return;

            var rows = await response.Content.ReadFromJsonAsync<SupabasePortfolioOwnerRow[]>() ?? Array.Empty<SupabasePortfolioOwnerRow>();
            // Cleared only after the body has parsed, so a failure at any earlier step leaves the
            // previous list in place.
            _coOwners.Clear();
            foreach (var row in rows)
            {
                _coOwners.Add(new User
                {
                    Id = row.Id,
                    Name = row.Name,
                    TaxId = row.TaxId,
                    Address = row.Address,
                    IsRegistered = false,
                    IsLocalDefaultUser = false
                });
            }
        }
        catch
        {
            // Silencioso: un fallo de red no debe romper el flujo de login/restauración
            // de la cuenta titular.
        }
    }

    public async Task<AccountResult> SignInAsync(string username, string password)
    {
        try
        {
            // Sign-in is by username. It is resolved to an email first, because the token endpoint
            // takes an email.
            var email = await ResolveEmailFromUsernameAsync(username);
            if (email is null)
            {
                // Uses the same text as wrong credentials, so an unknown username cannot be told
                // apart from a wrong password.
                return AccountResult.Fail("Usuario o contraseña incorrectos.");
            }

            var response = await _http.PostAsJsonAsync(
                $"{_config.Url}/auth/v1/token?grant_type=password",
                new { email, password });

            if (!response.IsSuccessStatusCode)
            {
                return AccountResult.Fail(TranslateSignInError(await SafeReadErrorAsync(response)));
            }

            var payload = await response.Content.ReadFromJsonAsync<SupabaseAuthResponse>();
            if (payload?.AccessToken is null || payload.User is null)
            {
                return AccountResult.Fail("Respuesta inesperada del servidor de autenticación.");
            }

            // The session must be set before the profile loads, because LoadProfileAsync sends the
            // new access token. If the profile load throws, the tokens stay applied but
            // CurrentUser keeps its old value.
            ApplySession(payload);
            var user = await LoadProfileAsync(payload.User.Id, payload.User.Email);
            _currentUser = user;

            // CurrentUser is already set, and RefreshCoOwnersAsync never throws, so a co-owner
            // failure still leaves the user signed in.
            await RefreshCoOwnersAsync();
            return AccountResult.Ok(user);
        }
        catch (Exception ex)
        {
            return AccountResult.Fail("No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    public async Task<AccountResult> RestoreSessionAsync(string refreshToken)
    {
        // A blank token fails without a network call. This is the path taken when no saved token
        // file exists.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return AccountResult.Fail("Sin sesión guardada.");
        }

        try
        {
            var response = await _http.PostAsJsonAsync(
                $"{_config.Url}/auth/v1/token?grant_type=refresh_token",
                new { refresh_token = refreshToken });

            if (!response.IsSuccessStatusCode)
            {
                // The server message is returned without translation here.
                return AccountResult.Fail(await SafeReadErrorAsync(response));
            }

            var payload = await response.Content.ReadFromJsonAsync<SupabaseAuthResponse>();
            if (payload?.AccessToken is null || payload.User is null)
            {
                return AccountResult.Fail("Respuesta inesperada del servidor de autenticación.");
            }

            ApplySession(payload);
            var user = await LoadProfileAsync(payload.User.Id, payload.User.Email);
            _currentUser = user;

            await RefreshCoOwnersAsync();
            return AccountResult.Ok(user);
        }
        catch (Exception ex)
        {
            return AccountResult.Fail("No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <summary>
    /// Registra una cuenta sin versión de términos aceptada.
    /// </summary>
    public Task<AccountResult> SignUpAsync(string email, string password, string name, string username, string place = "")
        => SignUpAsync(email, password, name, username, place, termsVersion: null);

    /// <summary>
    /// Registra una cuenta en Supabase Auth. Nombre, usuario, lugar y la
    /// <paramref name="termsVersion"/> aceptada (con su fecha, <c>accepted_terms_version</c> /
    /// <c>accepted_terms_version_at</c>) se envían como datos de usuario.
    /// </summary>
    public async Task<AccountResult> SignUpAsync(string email, string password, string name, string username, string place, string? termsVersion)
    {
        try
        {
            // Profile details go in data as user metadata. The terms time is the UTC time of this
            // call in round-trip format, or empty when no version is given.
            var response = await _http.PostAsJsonAsync(
                $"{_config.Url}/auth/v1/signup",
                new { email, password, data = new { name, username, place, accepted_terms_version = termsVersion ?? "", accepted_terms_version_at = termsVersion is null ? "" : DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) } });

            if (!response.IsSuccessStatusCode)
            {
                return AccountResult.Fail(TranslateSignUpError(await SafeReadErrorAsync(response)));
            }

            // Parsed as raw JSON because the shape varies: a session payload when no confirmation
            // is needed, otherwise the bare user object.
            var rawSignup = await response.Content.ReadAsStringAsync();
            using var signupDoc = System.Text.Json.JsonDocument.Parse(rawSignup);
            var root = signupDoc.RootElement;
            if (root.TryGetProperty("access_token", out var accessTokenEl) && root.TryGetProperty("user", out var userEl))
            {
                // Signup returned a session right away (token payload shape).
                var accessToken = accessTokenEl.GetString() ?? string.Empty;
                // A missing refresh token is stored as empty.
                var refreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() ?? string.Empty : string.Empty;
                var idEl = userEl.GetProperty("id");
                // GetProperty and GetGuid throw on a missing or malformed id, which ends in the
                // catch below.
                var id = idEl.GetGuid();
                var accountEmail = userEl.TryGetProperty("email", out var emailEl) ? emailEl.GetString() ?? email : email;

                // The fields are set one by one because there is no SupabaseAuthResponse to pass
                // to ApplySession here.
                _session.AccessToken = accessToken;
                _session.RefreshToken = refreshToken;
                _session.UserId = id;
                _session.Email = accountEmail;

                var user = await LoadProfileAsync(id, accountEmail);
                _currentUser = user;

                await RefreshCoOwnersAsync();
                return AccountResult.Ok(user);
            }

            // Usuario devuelto sin sesión: ya existente o pendiente de confirmación de email.
            if (root.TryGetProperty("id", out var newIdEl))
            {
                // An empty identities array is how this response marks an email that is already
                // registered.
                if (root.TryGetProperty("identities", out var identitiesEl) && identitiesEl.ValueKind == System.Text.Json.JsonValueKind.Array && identitiesEl.GetArrayLength() == 0)
                {
                    return AccountResult.Fail("Ya existe una cuenta con ese email — no llegará ningún correo nuevo. Inicia sesión con tu usuario, o pulsa \"¿Olvidaste tu contraseña?\" si no la recuerdas.");
                }

                // Reported through Fail even though the account exists, because there is no
                // session to return until the email is confirmed.
                return AccountResult.Fail("Cuenta creada. Revisa tu correo para confirmarla antes de iniciar sesión.");
            }

            return AccountResult.Fail("Respuesta inesperada del servidor de autenticación.");
        }
        catch (Exception ex)
        {
            return AccountResult.Fail("No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <summary>
    /// Sign-out is local only; no request is sent to the server.
    /// </summary>
    public Task SignOutAsync()
    {
        _currentUser = null;
        _coOwners.Clear();
        _session.Clear();
        return Task.CompletedTask;
    }

    public async Task<bool> RefreshSessionAsync()
    {
        if (string.IsNullOrEmpty(_session.RefreshToken))
        {
            return false;
        }

        try
        {
            var response = await _http.PostAsJsonAsync(
                $"{_config.Url}/auth/v1/token?grant_type=refresh_token",
                new { refresh_token = _session.RefreshToken });

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var payload = await response.Content.ReadFromJsonAsync<SupabaseAuthResponse>();
            if (string.IsNullOrEmpty(payload?.AccessToken))
            {
                return false;
            }

            // The old refresh token is kept if none is returned. Only the tokens change;
            // CurrentUser and the co-owners stay as they are.
            _session.AccessToken = payload.AccessToken;
            _session.RefreshToken = payload.RefreshToken ?? _session.RefreshToken;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Solicita el email de recuperación de contraseña. <c>Data</c> se usa para
    /// devolver el email de la cuenta, sólo a efectos de mostrarlo en el mensaje
    /// de éxito; no es un identificador de sesión.
    /// </summary>
    public async Task<AccountResult> RequestPasswordResetAsync(string email, string? redirectTo = null)
    {
        try
        {
            var endpoint = $"{_config.Url}/auth/v1/recover";
            if (!string.IsNullOrWhiteSpace(redirectTo))
            {
                // An explicit landing page for the recovery link.
                endpoint += $"?redirect_to={Uri.EscapeDataString(redirectTo)}";
            }
            var response = await _http.PostAsJsonAsync(endpoint, new { email });

            // The returned user only echoes the email. Success means the server accepted the
            // request.
            return response.IsSuccessStatusCode
                ? AccountResult.Ok(new User { Email = email })
                : AccountResult.Fail(await SafeReadErrorAsync(response));
        }
        catch (Exception ex)
        {
            return AccountResult.Fail("No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <summary>
    /// Completes the recovery flow using the access token from the email's
    /// recovery link, authenticating with that token only.
    /// </summary>
    public async Task<AccountResult> ResetPasswordAsync(string recoveryAccessToken, string newPassword)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Put, $"{_config.Url}/auth/v1/user")
            {
                Content = JsonContent.Create(new { password = newPassword })
            };
            // Uses the recovery token, not the session token, so this works without being signed
            // in.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", recoveryAccessToken);

            var response = await _http.SendAsync(request);
            // Returns an empty User, and the stored session is not changed.
            return response.IsSuccessStatusCode
                ? AccountResult.Ok(new User())
                : AccountResult.Fail(await SafeReadErrorAsync(response));
        }
        catch (Exception ex)
        {
            return AccountResult.Fail("No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <summary>
    /// Actualiza los datos editables de la fila <c>profiles</c> de la cuenta
    /// actualmente logueada (nombre, usuario, DNI/NIE y dirección) y
    /// devuelve el <see cref="User"/> resultante para que el llamador refresque
    /// la sesión activa. <paramref name="taxId"/> y <paramref name="address"/>
    /// son opcionales (por defecto vacíos).
    /// </summary>
    public async Task<AccountResult> UpdateProfileAsync(string name, string username, string taxId = "", string address = "")
    {
        try
        {
            // The filter uses the session user id, so only the signed-in account's row is
            // targeted.
            var request = new HttpRequestMessage(HttpMethod.Patch, $"{_config.Url}/rest/v1/profiles?id=eq.{_session.UserId}")
            {
                Content = JsonContent.Create(new { name, username, tax_id = taxId, address })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return AccountResult.Fail(TranslateSignUpError(await SafeReadErrorAsync(response)));
            }

            // Reloaded from the server, so the returned user shows the stored values.
            var user = await LoadProfileAsync(_session.UserId, _session.Email);
            _currentUser = user;
            return AccountResult.Ok(user);
        }
        catch (Exception ex)
        {
            return AccountResult.Fail("No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <summary>
    /// Persiste la preferencia de resumen mensual en la fila <c>profiles</c> de la cuenta
    /// logueada. Mismo PATCH directo que <see cref="UpdateProfileAsync"/>, acotado a este
    /// único campo.
    /// </summary>
    public async Task<AccountResult> UpdateMonthlyDigestPreferenceAsync(bool enabled)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Patch, $"{_config.Url}/rest/v1/profiles?id=eq.{_session.UserId}")
            {
                Content = JsonContent.Create(new { monthly_digest_enabled = enabled })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return AccountResult.Fail("No se pudo guardar la preferencia de resumen mensual (puede que falte aplicar la migración en Supabase).");
            }

            // The cached user changes only after the server accepts the preference.
            if (_currentUser is not null)
            {
                _currentUser.MonthlyDigestEnabled = enabled;
            }

            // With no signed-in user, a new User carrying only the preference is returned.
            return AccountResult.Ok(_currentUser ?? new User { MonthlyDigestEnabled = enabled });
        }
        catch (Exception ex)
        {
            return AccountResult.Fail("No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <summary>
    /// Cambia el email de la cuenta actualmente logueada (Supabase Auth,
    /// <c>PUT /auth/v1/user</c>). <c>Data</c> de la respuesta es un User vacío,
    /// no el nuevo email aplicado.
    /// </summary>
    public async Task<AccountResult> ChangeEmailAsync(string newEmail)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Put, $"{_config.Url}/auth/v1/user")
            {
                Content = JsonContent.Create(new { email = newEmail })
            };
            // Neither the session email nor CurrentUser is updated here.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

            var response = await _http.SendAsync(request);
            return response.IsSuccessStatusCode
                ? AccountResult.Ok(new User())
                : AccountResult.Fail(TranslateSignUpError(await SafeReadErrorAsync(response)));
        }
        catch (Exception ex)
        {
            return AccountResult.Fail("No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Invoca la edge function <c>hyper-processor</c> con el plan elegido. Devuelve la URL
    /// de Checkout o un mensaje de error.
    /// </remarks>
    public async Task<(string? PortalUrl, string? Error)> CreateCheckoutSessionUrlAsync(string plan)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post,
                $"{_config.Url}/functions/v1/hyper-processor")
            {
                Content = JsonContent.Create(new { plan })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

            var response = await _http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The message includes only the status code; the body is not shown.
                return (null, $"No se pudo iniciar el pago ({(int)response.StatusCode}).");
            }

            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // A url property is required. A JSON null url yields (null, null).
            if (doc.RootElement.TryGetProperty("url", out var urlEl))
            {
                return (urlEl.GetString(), null);
            }

            return (null, "Respuesta inesperada del servidor de pagos.");
        }
        catch (Exception ex)
        {
            return (null, "No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Llama a la edge function <c>update-subscription-renewal</c> con el valor de
    /// <c>auto_renew</c> deseado.
    /// </remarks>
    public async Task<(bool Success, string? Error)> SetAutoRenewAsync(bool autoRenew)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post,
                $"{_config.Url}/functions/v1/update-subscription-renewal")
            {
                Content = JsonContent.Create(new { auto_renew = autoRenew })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return (false, $"No se pudo actualizar la renovación automática ({(int)response.StatusCode}).");
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, "No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <summary>
    /// Permanently deletes the signed-in account through the
    /// <c>delete-account</c> edge function. No id is sent; the request body is
    /// only a confirmation guard. Returns <c>(false, null)</c> when the server
    /// rejects the request without a readable reason.
    /// </summary>
    public async Task<(bool Success, string? Error)> DeleteAccountAsync()
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post,
                $"{_config.Url}/functions/v1/delete-account")
            {
                Content = JsonContent.Create(new { confirm = "ELIMINAR" })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

            var response = await _http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            // On success the local session and CurrentUser are left as they are.
            if (response.IsSuccessStatusCode)
            {
                return (true, null);
            }

            string? reason = null;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                // Only a string error field is used as the reason. Any other shape gives (false,
                // null).
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("error", out var errorEl) &&
                    errorEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    reason = errorEl.GetString();
                }
            }
            catch
            {
                // Cuerpo no JSON/inesperado: se devuelve sin motivo en vez de una excepción.
            }

            return (false, reason);
        }
        catch (Exception ex)
        {
            return (false, "No se pudo conectar con el servidor: " + ex.Message);
        }
    }

    /// <summary>
    /// Persist the tokens returned by a sign-in/refresh request and the user
    /// identity, so <see cref="RefreshSessionAsync"/> / <see cref="RestoreSessionAsync"/>
    /// have something to work with afterwards. <paramref name="payload"/> must
    /// carry a valid user.
    /// </summary>
    private void ApplySession(SupabaseAuthResponse payload)
    {
        _session.AccessToken = payload.AccessToken;
        // A missing refresh token is stored as empty, so RefreshSessionAsync later returns false
        // without a request.
        _session.RefreshToken = payload.RefreshToken ?? string.Empty;
        _session.UserId = payload.User!.Id;
        _session.Email = payload.User.Email;
    }

    private async Task<User> LoadProfileAsync(Guid userId, string email)
    {
        // Sends the session access token, so the session must already hold the new token before
        // this runs.
        var request = new HttpRequestMessage(HttpMethod.Get, $"{_config.Url}/rest/v1/profiles?id=eq.{userId}&select=*");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

        var response = await _http.SendAsync(request);
        // A success with no row falls through to the minimal user below. An error status throws
        // instead.
        if (response.IsSuccessStatusCode)
        {
            var rows = await response.Content.ReadFromJsonAsync<SupabaseProfileRow[]>();
            var row = rows?.FirstOrDefault();
            if (row is not null)
            {
                // A null digest preference counts as enabled. The email comes from the session,
                // not from profiles.
                return new User
                {
                    Id = row.Id,
                    Name = row.Name,
                    Username = row.Username,
                    Email = email,
                    TaxId = row.TaxId,
                    Address = row.Address,
                    IsRegistered = true,
                    IsLocalDefaultUser = false,
                    IsOwnerAccount = row.IsOwnerAccount,
                    MonthlyDigestEnabled = row.MonthlyDigestEnabled ?? true
                };
            }
        }

        // Respuesta de error (401, 500...): no es una cuenta sin fila, así que no se devuelve un usuario vacío.
        response.EnsureSuccessStatusCode();

        // Sin fila en profiles: usuario mínimo con el id y el email de la sesión.
        return new User
        {
            Id = userId,
            Name = string.Empty,
            Email = email,
            IsRegistered = true,
            IsLocalDefaultUser = false,
            IsOwnerAccount = false
        };
    }

    private static string TranslateSignInError(string rawError)
    {
        // Checked before the credentials text. Any message containing confirm maps to the
        // unconfirmed-email text.
        if (rawError.Contains("confirm", StringComparison.OrdinalIgnoreCase))
        {
            return "Tu email todavía no está confirmado. Revisa tu correo (incluida la carpeta de spam) y pulsa el enlace de confirmación antes de iniciar sesión.";
        }

        if (rawError.Contains("Invalid login credentials", StringComparison.OrdinalIgnoreCase))
        {
            return "Usuario o contraseña incorrectos.";
        }

        return rawError;
    }

    private static string TranslateSignUpError(string rawError)
    {
        // Checked first, so a username clash is not reported as an email clash by the later
        // already-exists test.
        if (rawError.Contains("profiles_username", StringComparison.OrdinalIgnoreCase) ||
            (rawError.Contains("duplicate key", StringComparison.OrdinalIgnoreCase) &&
             rawError.Contains("username", StringComparison.OrdinalIgnoreCase)))
        {
            return "Ese nombre de usuario ya está en uso — elige otro.";
        }

        if (rawError.Contains("already registered", StringComparison.OrdinalIgnoreCase) ||
            rawError.Contains("already exists", StringComparison.OrdinalIgnoreCase))
        {
            return "Ya existe una cuenta con ese email.";
        }

        // Mensaje de GoTrue cuando falla el envío del correo de confirmación.
        if (rawError.Contains("sending confirmation email", StringComparison.OrdinalIgnoreCase) ||
            rawError.Contains("error sending", StringComparison.OrdinalIgnoreCase))
        {
            return "La cuenta no se ha podido crear porque Supabase no ha logrado enviar el " +
                   "correo de confirmación (no es un fallo de este formulario). En el panel de " +
                   "Supabase: Authentication > Emails, revisa si se ha superado el límite de " +
                   "envíos del remitente por defecto, o configura un proveedor SMTP propio en " +
                   "Authentication > Settings > SMTP Settings. Para pruebas, también puedes " +
                   "desactivar \"Confirm email\" en Authentication > Providers > Email mientras " +
                   "no envíes correos de verdad.";
        }

        // Messages that match no rule pass through unchanged.
        return rawError;
    }

    /// <summary>
    /// Resuelve un nombre de usuario al email de su cuenta, llamando a la función
    /// RPC <c>get_email_by_username</c> con la clave pública. Devuelve <c>null</c>
    /// si el nombre no tiene cuenta asociada o la llamada falla.
    /// </summary>
    private async Task<string?> ResolveEmailFromUsernameAsync(string username)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_config.Url}/rest/v1/rpc/get_email_by_username")
            {
                Content = JsonContent.Create(new { p_username = username })
            };
            // The publishable key serves as the Bearer token because no user is signed in yet.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.PublishableKey);

            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // PostgREST devuelve el texto como valor JSON o bien el literal `null`.
            var raw = (await response.Content.ReadAsStringAsync()).Trim();
            if (string.IsNullOrEmpty(raw) || raw == "null")
            {
                return null;
            }

            // Deserialize removes the JSON quotes. A body that is not a JSON string throws and
            // ends as null.
            return System.Text.Json.JsonSerializer.Deserialize<string>(raw);
        }
        catch
        {
            // Any failure gives null, which SignInAsync reports as wrong credentials.
            return null;
        }
    }

    private static async Task<string> SafeReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<SupabaseErrorResponse>();
            // Takes the first non-null of ErrorDescription, Msg and Message. If that one is blank,
            // the status-code text is used even when a later field has text.
            var message = error?.ErrorDescription ?? error?.Msg ?? error?.Message;
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }
        }
        catch
        {
            // The body is not always JSON (e.g. a plain proxy error) — fall back to the status code below.
        }

        return $"Error del servidor ({(int)response.StatusCode}).";
    }
}
