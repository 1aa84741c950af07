using System.Collections.ObjectModel;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.PortfolioServices;

namespace CYSAREN.Services.AssetServices;

/// <summary>
/// Per-user asset repository. Assets are stored per account (see <see cref="AssetPersistence"/>);
/// use <see cref="ForAccount"/> to get the repository of a given account.
/// </summary>
public sealed class AssetRepository
{
    private readonly AssetPersistence _persistence;
    private readonly Guid _userId;
    private string? _accessToken;
    /// <summary>
    /// This is the nesting depth of open BatchScopes. While it is above zero, Save only sets
    /// _pendingSave.
    /// </summary>
    private int _batchDepth;
    private bool _pendingSave;

    /// <summary>Current account's repository; see <see cref="ForAccount"/>.</summary>
    public static AssetRepository Instance => ForAccount(PortfolioManager.CurrentUserId(), PortfolioManager.CurrentAccessToken());

    /// <summary>
    /// Returns the (cached) repository of the given account, loading its assets on first access,
    /// and updates its access token.
    /// </summary>
    public static AssetRepository ForAccount(Guid userId, string? accessToken)
    {
        // ConcurrentDictionary may run this factory more than once under contention, which loads
        // more than once, but only one instance is kept.
        var repo = _cache.GetOrAdd(userId, id => new AssetRepository(id, accessToken, new AssetPersistence()));
        // The token is replaced on every call, so a cached instance saves with the most recent
        // login's token.
        repo._accessToken = accessToken;

        return repo;
    }

    public ObservableCollection<Asset> Assets { get; }

    private readonly object _sync = new();

    private AssetRepository(Guid userId, string? accessToken, AssetPersistence persistence)
    {
        _userId = userId;
        _accessToken = accessToken;
        _persistence = persistence;
        Assets = new ObservableCollection<Asset>();

        // Loading is synchronous and can block on the network for up to the HTTP timeout.
        foreach (var asset in _persistence.Load(userId, accessToken))
        {
            Assets.Add(asset);
        }

        // Runs after the load and saves only when at least one type changed.
        ReclassifyKnownCryptoTrackingAssets();
    }

    private void ReclassifyKnownCryptoTrackingAssets()
    {
        var changed = false;

        foreach (var asset in Assets)
        {
            if (asset.Type == AssetType.Crypto || !AssetSearchService.LooksLikeCryptoTrackingProduct(asset.Ticker, asset.Name))
            {
                continue;
            }

            asset.Type = AssetType.Crypto;
            changed = true;
        }

        if (changed)
        {
            Save();
        }
    }

    public bool Exists(string ticker)
    {
        lock (_sync)
        {
            // Tickers compare case-insensitively, and Add relies on this to reject duplicates.
            return Assets.Any(a =>
                a.Ticker.Equals(ticker, StringComparison.OrdinalIgnoreCase));
        }
    }

    public IReadOnlyList<Asset> Snapshot()
    {
        // This returns a copy, so callers can enumerate without holding the lock.
        lock (_sync) return Assets.ToList();
    }

    /// <summary>
    /// Groups several <see cref="Save"/> calls (e.g. importing a large Excel file) into a single write at the
    /// end of the scope: persistence serializes the entire collection to JSON, which is expensive enough that
    /// doing it per row stalls the app. Dispose the returned object to flush.
    /// </summary>
    public IDisposable BeginBatch()
    {
        Interlocked.Increment(ref _batchDepth);
        return new BatchScope(this);
    }

    private void EndBatch()
    {
        bool flush;

        lock (_sync)
        {
            Interlocked.Decrement(ref _batchDepth);
            // Only the outermost scope flushes, and only if a Save was deferred. For example, two
            // nested batches with three Adds produce one write.
            flush = _batchDepth == 0 && _pendingSave;

            if (flush)
            {
                // The flag is cleared under the lock and the write happens outside it.
                _pendingSave = false;
            }
        }

        if (flush)
        {
            Save();
        }
    }

    public Asset? Find(string ticker)
    {
        lock (_sync)
        {
            return Assets.FirstOrDefault(a =>
                a.Ticker.Equals(ticker, StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool Add(Asset asset)
    {
        lock (_sync)
        {
            // Exists takes _sync again. Monitor locks are reentrant, so this does not deadlock.
            if (Exists(asset.Ticker))
            {
                return false;
            }

            Assets.Add(asset);
        }

        // The save runs outside the lock so network I/O does not block readers.
        Save();

        return true;
    }

    public Asset AddOrUpdate(Asset asset)
    {
        Asset? current;

        lock (_sync)
        {
            current = Find(asset.Ticker);

            if (current is null)
            {
                Assets.Add(asset);
            }
        }

        if (current is null)
        {
            Save();

            return asset;
        }

        // Matched by ticker, the existing instance is updated in place and keeps its Id, so
        // references to it stay valid.
        current.Name = asset.Name;
        current.Isin = asset.Isin;
        current.Market = asset.Market;
        current.Country = asset.Country;
        current.Currency = asset.Currency;
        current.Type = asset.Type;
        current.LastPrice = asset.LastPrice;
        current.LastUpdate = DateTime.Now;
        current.DataVerified = asset.DataVerified;

        Save();

        return current;
    }

    public void Update(Asset asset)
    {
        Asset? current;

        lock (_sync)
        {
            // Matched by Id, so unlike AddOrUpdate this can change the ticker.
            current = Assets.FirstOrDefault(a => a.Id == asset.Id);
        }

        if (current is null)
        {
            return;
        }

        current.Ticker = asset.Ticker;
        current.Name = asset.Name;
        current.Market = asset.Market;
        current.Country = asset.Country;
        current.Type = asset.Type;
        current.Currency = asset.Currency;
        current.Isin = asset.Isin;
        current.LastPrice = asset.LastPrice;
        current.LastUpdate = DateTime.Now;
        current.DataVerified = asset.DataVerified;

        Save();
    }

    public void Remove(Asset asset)
    {
        lock (_sync)
        {
            Assets.Remove(asset);
        }

        Save();
    }

    /// <summary>
    /// This returns the live collection, not a snapshot.
    /// </summary>
    public IEnumerable<Asset> GetAll() => Assets;

    public bool Save()
    {
        List<Asset> snapshot;

        lock (_sync)
        {
            if (_batchDepth > 0)
            {
                _pendingSave = true;

                // Inside a batch this reports true before anything is written. The real result is
                // known only at the flush.
                return true;
            }

            snapshot = Assets.ToList();
        }

        return _persistence.Save(snapshot, _userId, _accessToken);
    }

    /// <summary>
    /// In-memory cache of the repository per account: each login gets the same instance for that account (so the
    /// UI keeps its bindings), and different accounts are separate instances.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, AssetRepository> _cache = new();

    private sealed class BatchScope : IDisposable
    {
        private AssetRepository? _owner;

        public BatchScope(AssetRepository owner) => _owner = owner;

        /// <summary>
        /// The Exchange makes a second Dispose a no-op, so the depth is decremented only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.EndBatch();
    }
}
