/*
 * Keeps one observable broker list per user for UI binding, layered over that user's
 * BrokerRepository. ForAccount resolves the repository first, which refreshes its access token,
 * then returns the cached manager for that user id. Each change goes to the repository first,
 * which persists it, and only then is mirrored into Brokers and announced through BrokersChanged.
 * Lookups read Brokers alone.
 */
using System.Linq;
using CYSAREN.Services.PortfolioServices;

namespace CYSAREN.Services.BrokerServices;

public sealed class BrokerManager
{
    /// <summary>
    /// Managers are keyed by user id only and are never evicted. A newer token reaches the stored
    /// repository through BrokerRepository.ForAccount, not through this cache.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, BrokerManager> _cache = new();

    private readonly BrokerRepository _repository;

    public static BrokerManager Instance =>
        ForAccount(PortfolioManager.CurrentUserId(), PortfolioManager.CurrentAccessToken());

    public static BrokerManager ForAccount(System.Guid userId, string accessToken)
    {
        var repository = BrokerRepository.ForAccount(userId, accessToken);
        return _cache.GetOrAdd(userId, _ => new BrokerManager(repository));
    }

    public System.Collections.ObjectModel.ObservableCollection<CYSAREN.Domain.Entities.Broker> Brokers { get; }

    public event System.Action? BrokersChanged;

    private BrokerManager(BrokerRepository repository)
    {
        _repository = repository;
        // Copies the repository's list into a new collection once, at construction. Later
        // repository changes appear here only when they are made through this class's methods.
        Brokers = new System.Collections.ObjectModel.ObservableCollection<CYSAREN.Domain.Entities.Broker>(_repository.GetAll());
    }

    public bool Add(CYSAREN.Domain.Entities.Broker broker)
    {
        // A name already present, compared ignoring case, is rejected before anything is stored,
        // so nothing is added here and no event fires.
        if (!_repository.Add(broker))
            return false;

        Brokers.Add(broker);
        BrokersChanged?.Invoke();
        return true;
    }

    public void Update(CYSAREN.Domain.Entities.Broker broker)
    {
        _repository.Update(broker);
        // BrokersChanged still fires when no item here has this Id.
        var existing = Brokers.FirstOrDefault(x => x.Id == broker.Id);
        if (existing is not null)
        {
            existing.Name = broker.Name;
            existing.Country = broker.Country;
            existing.Currency = broker.Currency;
            existing.Website = broker.Website;
            existing.BuyCommission = broker.BuyCommission;
            existing.SellCommission = broker.SellCommission;
            existing.CustodyCommission = broker.CustodyCommission;
            existing.CurrencyExchangeFee = broker.CurrencyExchangeFee;
            existing.SupportsCsvImport = broker.SupportsCsvImport;
            existing.SupportsPdfImport = broker.SupportsPdfImport;
            existing.SupportsApi = broker.SupportsApi;
            existing.Active = broker.Active;
        }
        BrokersChanged?.Invoke();
    }

    public void Remove(CYSAREN.Domain.Entities.Broker broker)
    {
        _repository.Remove(broker);
        Brokers.Remove(broker);
        BrokersChanged?.Invoke();
    }

    public CYSAREN.Domain.Entities.Broker? Find(string name) =>
        Brokers.FirstOrDefault(x => x.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));

    public bool Exists(string name) =>
        Brokers.Any(x => x.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first active broker in collection order, or null when none is active.
    /// </summary>
    public CYSAREN.Domain.Entities.Broker? GetDefaultBroker() =>
        Brokers.FirstOrDefault(x => x.Active);
}
