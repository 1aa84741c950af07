using System.Text.Json;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Claves de API de los proveedores de datos (Alpha Vantage, EOD Historical Data, Finnhub, TwelveData,
/// FRED, Financial Modeling Prep…), por nombre de proveedor. Se guardan como el resto de ajustes locales:
/// un JSON en LocalApplicationData/CYSAREN Investor Suite/provider-keys.json.
/// </summary>
public sealed class ProviderKeyService
{
    private static readonly ProviderKeyService _instance = new();
    public static ProviderKeyService Instance => _instance;

    private readonly object _lock = new();
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CYSAREN Investor Suite",
        "provider-keys.json");
    /// <summary>
    /// Provider names match case-insensitively, so "finnhub" and "Finnhub" share one key.
    /// </summary>
    private readonly Dictionary<string, string> _keys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are loaded once per process. An unreadable or invalid file is logged and leaves no keys
    /// loaded.
    /// </summary>
    private ProviderKeyService()
    {
        try
        {
            if (File.Exists(_path) &&
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) is { } saved)
            {
                // Copying applies the case-insensitive comparer. If two saved names differ only in
                // case, the later one wins.
                foreach (var (name, key) in saved)
                    _keys[name] = key;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ No se pudieron cargar las claves de proveedores: {ex.Message}");
        }
    }

    /// <summary>Clave guardada para el proveedor, o null si no hay.</summary>
    public string? GetKey(string providerName)
    {
        lock (_lock)
            return _keys.TryGetValue(providerName, out var key) ? key : null;
    }

    /// <summary>Guarda la clave del proveedor; vacía la borra.</summary>
    public void SetKey(string providerName, string? key)
    {
        lock (_lock)
        {
            // A null or whitespace key removes the entry. Any other key is stored trimmed.
            if (string.IsNullOrWhiteSpace(key))
                _keys.Remove(providerName);
            else
                _keys[providerName] = key.Trim();

            // The whole set is rewritten under the lock on each change. A failed write is only
            // logged, and the in-memory change stays.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_keys, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ No se pudieron guardar las claves de proveedores: {ex.Message}");
            }
        }
    }
}
