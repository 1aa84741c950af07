/*
 * Keeps each user's target weight per asset type in memory and syncs it with a Supabase
 * `allocation_targets_data` table, using a per-user JSON file in Documents as a local fallback.
 * Load reads the server row and refreshes the file, or falls back to the file when there is no
 * token, a failed response or an exception. SetAll always writes the file first and then updates
 * or inserts the server row. Both methods replace the instance's shared `_targets` dictionary,
 * which Targets and GetTarget read. Data is stored as a `TargetsByAssetType` map from enum name to
 * decimal, both on the server and on disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.PortfolioServices;

namespace CYSAREN.Services.Settings;

/// <summary>
/// Servicio singleton para guardar y recuperar los objetivos de asignación por tipo de activo
/// en un backend externo de Supabase.
/// </summary>
public sealed class AllocationTargetsService
{
    /// <summary>
    /// One instance per user id, so each user's `_targets` and HttpClient are kept apart for the
    /// life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, AllocationTargetsService> _cache = new();
    public static AllocationTargetsService Instance => ForAccount(
        PortfolioManager.CurrentUserId(),
        PortfolioManager.CurrentAccessToken());

    /// <summary>
    /// GetOrAdd only builds a new instance the first time a user id is seen; later calls return the
    /// same object.
    /// </summary>
    public static AllocationTargetsService ForAccount(Guid userId, string accessToken)
        => _cache.GetOrAdd(userId, _ => new AllocationTargetsService());

    /// <summary>
    /// Replaced as a whole by Load and SetAll, never changed in place, so readers of Targets keep
    /// the dictionary they already got.
    /// </summary>
    private Dictionary<AssetType, decimal> _targets = new();

    private readonly HttpClient _http;

    private AllocationTargetsService()
    {
        // Every request from this client carries the publishable key. Each request also sets its
        // own Bearer token, because the token is passed per call.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
    }

    public IReadOnlyDictionary<AssetType, decimal> Targets => _targets;
    /// <summary>
    /// Asset types with no stored target read as 0, not as missing.
    /// </summary>
    public decimal GetTarget(AssetType type) => _targets.GetValueOrDefault(type, 0m);

    public IReadOnlyDictionary<AssetType, decimal> Load(Guid userId, string accessToken)
    {
        // Without a token the server can't be queried, so only the local file is used.
        if (string.IsNullOrEmpty(accessToken))
        {
            _targets = LoadFromCache(userId);
            return _targets;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{SupabaseAppConfig.Default.Url}/rest/v1/allocation_targets_data?user_id=eq.{userId}&select=data");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = _http.Send(req);
            if (!resp.IsSuccessStatusCode)
            {
                _targets = LoadFromCache(userId);
                return _targets;
            }

            using var stream = resp.Content.ReadAsStream();
            var rows = JsonSerializer.Deserialize<SupabaseAllocationTargetsRow[]>(stream);
            // The query filters by `user_id`, so at most the first matching row is used.
            var row = rows?.FirstOrDefault();
            // No server row yet: any targets in the local file are pushed up so they are not lost.
            if (row is null)
            {
                _targets = MigrateCacheToSupabaseIfNeeded(userId, accessToken);
                return _targets;
            }

            // The `data` column holds the same JSON shape as the local file. A JSON null there
            // gives an empty set of targets.
            var persisted = JsonSerializer.Deserialize<PersistedTargets>(row.Data.GetRawText())
                         ?? new PersistedTargets();

            _targets = FromPersisted(persisted);
            // Keeps the local file in step with the server so offline loads see the latest values.
            WriteCache(userId, _targets);
            return _targets;
        }
        catch
        {
            _targets = LoadFromCache(userId);
            return _targets;
        }
    }

    private Dictionary<AssetType, decimal> MigrateCacheToSupabaseIfNeeded(Guid userId, string accessToken)
    {
        var cache = LoadFromCache(userId);
        // An empty file is not uploaded, which avoids creating a server row with no targets.
        if (cache.Count > 0)
            SetAll(cache, userId, accessToken);
        return cache;
    }

    /// <summary>
    /// A missing file, bad JSON or a read error all give an empty dictionary and never throw.
    /// </summary>
    private static Dictionary<AssetType, decimal> LoadFromCache(Guid userId)
    {
        try
        {
            var cacheFileName = GetCacheFileName(userId);
            if (!File.Exists(cacheFileName))
                return new();

            var json = File.ReadAllText(cacheFileName);
            var data = JsonSerializer.Deserialize<PersistedTargets>(json);

            return data is null ? new() : FromPersisted(data);
        }
        catch (Exception ex)
        {
            Console.WriteLine("⚠️ No se pudo cargar allocation-targets.json: " + ex.Message);
            return new();
        }
    }

    public void SetAll(IReadOnlyDictionary<AssetType, decimal> targets, Guid userId, string accessToken)
    {
        // Copies the caller's dictionary so later changes by the caller don't alter the stored
        // targets.
        _targets = new Dictionary<AssetType, decimal>(targets);
        // Written before any network call, so the local file holds the values even if Supabase
        // fails.
        WriteCache(userId, _targets);

        if (string.IsNullOrEmpty(accessToken))
            return;

        try
        {
            var data = JsonSerializer.SerializeToElement(ToPersisted(_targets));

            using var patch = new HttpRequestMessage(HttpMethod.Patch, $"{SupabaseAppConfig.Default.Url}/rest/v1/allocation_targets_data?user_id=eq.{userId}")
            {
                Content = JsonContent.Create(new { data, updated_at = DateTime.UtcNow })
            };
            patch.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Asks PostgREST to return the updated rows, so the code can tell whether the PATCH
            // matched an existing row.
            patch.Headers.Add("Prefer", "return=representation");
            using var patchResp = _http.Send(patch);

            if (patchResp.IsSuccessStatusCode)
            {
                using var s = patchResp.Content.ReadAsStream();
                var rows = JsonSerializer.Deserialize<SupabaseAllocationTargetsRow[]>(s);
                // A non-empty array means the row existed and was updated. An empty array, for
                // example on a user's first save, falls through to the POST insert.
                if (rows is { Length: > 0 })
                    return;
            }

            using var post = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseAppConfig.Default.Url}/rest/v1/allocation_targets_data")
            {
                Content = JsonContent.Create(new { user_id = userId, data })
            };
            post.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var postResp = _http.Send(post);
        }
        catch
        {
            // Supabase falla → el cache ya tiene los datos, no relanzamos.
        }
    }

    private static string GetCacheFileName(Guid userId)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "CYSAREN Investor Suite");

        // Example: Documents/CYSAREN Investor Suite/allocation-targets_{userId}.json, one file per
        // user.
        return Path.Combine(folder, $"allocation-targets_{userId}.json");
    }

    private static void WriteCache(Guid userId, Dictionary<AssetType, decimal> targets)
    {
        try
        {
            var cacheFileName = GetCacheFileName(userId);
            var folder = Path.GetDirectoryName(cacheFileName);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);

            var json = JsonSerializer.Serialize(ToPersisted(targets), _jsonOptions);

            File.WriteAllText(cacheFileName, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine("⚠️ No se pudo guardar allocation-targets.json: " + ex.Message);
        }
    }

    private static Dictionary<AssetType, decimal> FromPersisted(PersistedTargets data)
    {
        var result = new Dictionary<AssetType, decimal>();

        foreach (var kvp in data.TargetsByAssetType)
        {
            // Keys that don't parse as an AssetType are skipped, not treated as errors.
            if (Enum.TryParse<AssetType>(kvp.Key, out var type))
                result[type] = kvp.Value;
        }

        return result;
    }

    private static PersistedTargets ToPersisted(Dictionary<AssetType, decimal> targets)
    {
        var result = new PersistedTargets();

        foreach (var kvp in targets)
            result.TargetsByAssetType[kvp.Key.ToString()] = kvp.Value;

        return result;
    }

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    private sealed class PersistedTargets
    {
        public Dictionary<string, decimal> TargetsByAssetType { get; set; } = new();
    }

    private sealed class SupabaseAllocationTargetsRow
    {
        /// <summary>
        /// Kept as a raw JsonElement so it can be deserialized again into PersistedTargets.
        /// </summary>
        [JsonPropertyName("data")] public JsonElement Data { get; set; }
    }
}
