using CYSAREN.Services.Accounts.Supabase;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace CYSAREN.Services.Settings;

/// <summary>
/// Preferencias UI del usuario guardadas en Supabase bajo el
/// mismo usuario autenticado, para que sigan al mismo perfil en cualquier equipo.
/// </summary>
public sealed class UserPreferencesService
{
    private static readonly UserPreferencesService _instance = new();

    private readonly HttpClient _http;

    // Cache por usuario: LoadAsync hace un GET a Supabase y GetAsync/SetManyAsync lo llaman
    // en cada acción de UI. Sin esto, cada click espera a la red; con esto, ya no espera.
    private readonly ConcurrentDictionary<Guid, Dictionary<string, string>> _cache = new();

    public static UserPreferencesService Instance => _instance;

    private UserPreferencesService()
    {
        // The 10-second timeout bounds how long a UI action can wait on the first load or a save.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The apikey goes on every request. The bearer token is set per request because it differs
        // by user.
        _http.DefaultRequestHeaders.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
    }

    public async Task<string?> GetAsync(Guid userId, string accessToken, string key)
    {
        var prefs = await LoadAsync(userId, accessToken);
        // Each per-user dictionary is its own lock for reads and writes, since UI actions can
        // overlap.
        lock (prefs)
            return prefs.TryGetValue(key, out var v) ? v : null;
    }

    public Task SetAsync(Guid userId, string accessToken, string key, string value) =>
        SetManyAsync(userId, accessToken, new Dictionary<string, string> { [key] = value });

    public async Task SetManyAsync(Guid userId, string accessToken, IReadOnlyDictionary<string, string> values)
    {
        // Cache de memoria siempre actualizada (asumimos éxito del lado servidor: si el
        // POST falla silenciosamente, el valor se mantendrá hasta el próximo reinicio).
        var cache = await LoadAsync(userId, accessToken);
        Dictionary<string, string> snapshot;
        lock (cache)
        {
            foreach (var kv in values)
                cache[kv.Key] = kv.Value;
            // The copy is taken under the lock so the POST body cannot change while it is
            // serialised.
            snapshot = new Dictionary<string, string>(cache);
        }

        // With no user or no token, the change stays in memory only.
        if (userId == Guid.Empty || string.IsNullOrEmpty(accessToken))
            return;
        // Si la carga falló (el diccionario no quedó en el cache), solo lleva estos valores:
        // el upsert sustituiría el resto de preferencias guardadas, así que no se envía.
        if (!_cache.TryGetValue(userId, out var loaded) || !ReferenceEquals(loaded, cache))
            return;
        try
        {
            // The whole dictionary is sent, not just the changed keys. With on_conflict=user_id
            // and merge-duplicates, this upserts the user's single row and replaces its data
            // column.
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{SupabaseAppConfig.Default.Url}/rest/v1/user_preferences_data?on_conflict=user_id")
            {
                Content = JsonContent.Create(new { user_id = userId, data = snapshot, updated_at = DateTime.UtcNow })
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            req.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            using var resp = await _http.SendAsync(req);
            // El valor ya está en el cache de memoria arriba; el POST es best-effort
            // para persistir entre reinicios, así que no se lanza excepción si falla.
        }
        catch
        {
            // Mismo criterio: la UI ya actualizó el cache, el sync remoto es best-effort.
        }
    }

    private async Task<Dictionary<string, string>> LoadAsync(Guid userId, string accessToken)
    {
        if (_cache.TryGetValue(userId, out var cached))
            return cached;

        // Keys compare case-insensitively, so "Theme" and "theme" are one preference.
        var prefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (userId != Guid.Empty && !string.IsNullOrEmpty(accessToken))
        {
            // Si la carga desde Supabase falla (red caída, respuesta de error, etc.)
            // se devuelve el diccionario vacío sin cachearlo, para reintentar en la siguiente lectura.
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{SupabaseAppConfig.Default.Url}/rest/v1/user_preferences_data?user_id=eq.{userId}&select=data");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                    return prefs;

                var rows = await resp.Content.ReadFromJsonAsync<PreferencesRow[]>();
                // A user with no saved row gets an empty dictionary, which is cached like a loaded
                // one.
                if (rows is { Length: > 0 } && rows[0].Data is not null)
                    foreach (var kv in rows[0].Data!)
                        prefs[kv.Key] = kv.Value;
            }
            catch
            {
                return prefs;
            }
        }

        // If two loads race, GetOrAdd keeps whichever dictionary arrived first, so every caller
        // locks and writes the same instance. The ReferenceEquals test in SetManyAsync relies on
        // this.
        return _cache.GetOrAdd(userId, prefs);
    }

    private sealed class PreferencesRow
    {
        [JsonPropertyName("data")] public Dictionary<string, string>? Data { get; set; }
    }
}
