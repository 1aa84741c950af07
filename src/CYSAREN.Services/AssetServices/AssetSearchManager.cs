/*
 * Holds one shared registry of search providers and returns the first enabled one, highest
 * Priority first, whose IsAvailableAsync reports true.
 */
namespace CYSAREN.Services.AssetServices;

public sealed class AssetSearchManager
{
    private static readonly AssetSearchManager _instance = new AssetSearchManager();

    public static AssetSearchManager Instance => _instance;

    private readonly List<IAssetSearchProvider> _providers = new List<IAssetSearchProvider>();

    private AssetSearchManager()
    {
        Register(new MarketData.YahooFinanceProvider());
    }

    public void Register(IAssetSearchProvider provider)
    {
        // Name is the uniqueness key: a provider whose Name is already registered is dropped, so
        // the first registration wins.
        if (_providers.Any(p => p.Name == provider.Name))
            return;

        _providers.Add(provider);
    }

    public IReadOnlyList<IAssetSearchProvider> Providers =>
        _providers
            .Where(p => p.IsEnabled)
            .OrderByDescending(p => p.Priority)
            .ToList();

    /// <summary>
    /// Providers are probed one at a time in that order; null when none is enabled or available.
    /// </summary>
    public async Task<IAssetSearchProvider?> GetAvailableProviderAsync()
    {
        foreach (var provider in Providers)
        {
            if (await provider.IsAvailableAsync())
                return provider;
        }
        return null;
    }
}
