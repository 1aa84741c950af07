using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

using CYSAREN.Domain.Entities;

using CYSAREN.Services.Accounts.Supabase;

namespace CYSAREN.Services.AssetServices;

/// <summary>
/// Keeps each user's assets as one JSON document in the assets_data table, one row per user_id, and
/// mirrors it in a local JSON file for each user.
/// </summary>
public sealed class AssetPersistence
{
    private const string FileName = "assets";
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly HttpClient _http;

    public AssetPersistence()
    {
        // Requests use the blocking Send, so this timeout caps how long a Load or Save can stall
        // the caller.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // The publishable key is sent on every request. The user's token is added per request as a
        // Bearer header.
        _http.DefaultRequestHeaders.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
    }

    private sealed class SupabaseAssetsRow
    {
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public System.Text.Json.JsonElement Data { get; set; }
    }

    private sealed class PersistedAssets
    {
        public List<Asset> Assets { get; set; } = [];
    }

    // Create or replace an entire 'assets_data' row with provided assets.
    // Returns false when there is an access token but the row could not be written.
    public bool Save(IEnumerable<Asset> assets, Guid userId, string accessToken)
    {
        var list = assets.ToList();
        // The cache is written before any network call, so it holds the latest list even when
        // there is no token or the remote write fails.
        WriteCache(userId, list);

        // Without a token the data is stored locally only, and the save still counts as a success.
        if (string.IsNullOrEmpty(accessToken))
        {
            return true;
        }

        try
        {
            // This is serialized once and reused for both the PATCH and the POST.
            var payloadElement = JsonSerializer.SerializeToElement(new PersistedAssets { Assets = list });

            var patchPayload = new
            {
                data = payloadElement,
                updated_at = DateTime.UtcNow
            };

            var patchRequest = new HttpRequestMessage(
                HttpMethod.Patch,
                $"{SupabaseAppConfig.Default.Url}/rest/v1/assets_data?user_id=eq.{userId}")
            {
                Content = JsonContent.Create(patchPayload)
            };
            patchRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // With return=representation the PATCH returns the updated rows. An empty array means
            // no row exists for this user, so the code falls through to the insert.
            patchRequest.Headers.Add("Prefer", "return=representation");

            using var patchResponse = _http.Send(patchRequest);

            if (patchResponse.IsSuccessStatusCode)
            {
                using var responseStream = patchResponse.Content.ReadAsStream();
                var updatedRows = JsonSerializer.Deserialize<SupabaseAssetsRow[]>(responseStream);

                if (updatedRows is { Length: > 0 })
                {
                    return true;
                }
            }

            // This is reached when the PATCH failed or matched no row, and it creates the row.
            var insertPayload = new
            {
                user_id = userId,
                data = payloadElement
            };
            var insertRequest = new HttpRequestMessage(
                HttpMethod.Post,
                $"{SupabaseAppConfig.Default.Url}/rest/v1/assets_data")
            {
                Content = JsonContent.Create(insertPayload)
            };
            insertRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var postResponse = _http.Send(insertRequest);

            return postResponse.IsSuccessStatusCode;
        }
        catch
        {
            // Any exception, such as a timeout, network error or bad response JSON, reports
            // failure. The cache has already been written.
            return false;
        }
    }

    public List<Asset> Load(Guid userId, string accessToken)
    {
        // No access token? Only local cache is available.
        var assets = string.IsNullOrEmpty(accessToken)
            ? LoadFromCache(userId)
            : LoadFromSupabase(userId, accessToken);

        // Backward compatibility: Add DataVerified=true to all assets existing before this feature.
        // This migration only runs once per user (marker file is created).
        MigrateExistingAssetsAsVerified(assets, userId, accessToken);

        return assets;
    }

    private List<Asset> LoadFromSupabase(Guid userId, string accessToken)
    {
        try
        {
            var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{SupabaseAppConfig.Default.Url}/rest/v1/assets_data?user_id=eq.{userId}&select=data");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = _http.Send(request);

            if (!response.IsSuccessStatusCode)
            {
                // Request failed: fall back to the local cache
                return LoadFromCache(userId);
            }

            using var stream = response.Content.ReadAsStream();
            var rows = JsonSerializer.Deserialize<SupabaseAssetsRow[]>(stream);
            // The filter is on user_id, so only the first row is used.
            var row = rows?.FirstOrDefault();

            if (row is null)
            {
                // Row doesn't exist; check cache for migration
                return MigrateCacheToSupabaseIfNeeded(userId, accessToken);
            }

            // A JSON null document gives an empty list.
            var persisted = JsonSerializer.Deserialize<PersistedAssets>(
                row.Data.GetRawText()) ?? new PersistedAssets();

            // Keep a local cache so a later offline launch still has the data
            WriteCache(userId, persisted.Assets);

            return persisted.Assets;
        }
        catch
        {
            // Offline / network error: fall back to the local cache
            return LoadFromCache(userId);
        }
    }

    // If no Supabase row exists but local cache has assets, copy them to Supabase
    private List<Asset> MigrateCacheToSupabaseIfNeeded(Guid userId, string accessToken)
    {
        var cachedAssets = LoadFromCache(userId);

        // An empty cache creates no remote row. The result of Save is ignored, and the cached list
        // is returned either way.
        if (cachedAssets.Count > 0)
        {
            // Migrate from cache to Supabase
            Save(cachedAssets, userId, accessToken);
        }

        return cachedAssets;
    }

    private static List<Asset> LoadFromCache(Guid userId)
    {
        try
        {
            var file = GetDataFile(userId);

            if (!File.Exists(file))
            {
                return [];
            }

            var json = File.ReadAllText(file);
            var persisted = JsonSerializer.Deserialize<PersistedAssets>(json);

            // A missing file, JSON null or an unreadable file all give an empty list.
            return persisted?.Assets ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static void WriteCache(Guid userId, List<Asset> assets)
    {
        try
        {
            var persisted = new PersistedAssets { Assets = assets };
            var json = JsonSerializer.Serialize(persisted, _jsonOptions);

            // Write errors are ignored because the cache is best effort.
            File.WriteAllText(GetDataFile(userId), json);
        }
        catch
        {
        }
    }

    // Migrates existing assets from before the DataVerified feature.
    // Marks all existing assets as verified (DataVerified=true) so backward compatibility is maintained.
    // This migration only runs once per user using a marker file.
    private void MigrateExistingAssetsAsVerified(List<Asset> assets, Guid userId, string accessToken)
    {
        var migrationMarkerFile = GetMigrationMarkerFile(userId);

        // Check if migration has already been done
        if (File.Exists(migrationMarkerFile))
        {
            return;
        }

        bool needsSave = false;

        // Mark all existing assets as verified
        foreach (var asset in assets)
        {
            if (!asset.DataVerified)
            {
                asset.DataVerified = true;
                needsSave = true;
            }
        }

        // Save migration changes to Supabase/cache; if Supabase rejects them, the migration runs again next time
        if (needsSave && !Save(assets, userId, accessToken))
        {
            return;
        }

        // Mark migration as complete (even if no changes needed)
        try
        {
            // The marker is written when nothing changed or when Save returned true. Save also
            // returns true without a token, so an offline migration is marked done after updating
            // only the cache.
            File.WriteAllText(migrationMarkerFile, DateTime.UtcNow.ToString("O"));
        }
        catch
        {
        }
    }

    private static string GetMigrationMarkerFile(Guid userId)
        => Path.Combine(GetDataFolder(), $"assets_verified_migration_{userId}.done");

    /// <summary>
    /// This checks only the local cache file, not the remote row.
    /// </summary>
    public bool Exists(Guid userId) => File.Exists(GetDataFile(userId));

    // Deletes the local cache file.
    public void Delete(Guid userId)
    {
        var file = GetDataFile(userId);

        if (File.Exists(file))
        {
            File.Delete(file);
        }
    }

    private static string GetDataFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CYSAREN Investor Suite"
        );

        // The folder is created on every path lookup, so file writes never hit a missing
        // directory.
        Directory.CreateDirectory(folder);

        return folder;
    }

    private static string GetDataFile(Guid userId)
        => Path.Combine(GetDataFolder(), $"{FileName}_{userId}.json");
}
