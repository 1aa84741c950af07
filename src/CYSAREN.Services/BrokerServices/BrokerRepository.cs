/*
 * Holds the in-memory broker list for one user and saves the whole list through BrokerPersistence
 * after each change. Instances are cached per user id. The list is loaded once in the constructor,
 * which may block on the network, and every Add, Update or Remove writes the full set.
 */
using System.Linq;
using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.PortfolioServices;

namespace CYSAREN.Services.BrokerServices;

public sealed class BrokerRepository
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, BrokerRepository> _cache = new();

    private readonly BrokerPersistence _persistence;
    private readonly System.Guid _userId;
    private string _accessToken;
    private readonly System.Collections.Generic.List<CYSAREN.Domain.Entities.Broker> _brokers;

    public static BrokerRepository Instance =>
        ForAccount(PortfolioManager.CurrentUserId(), PortfolioManager.CurrentAccessToken());

    public static BrokerRepository ForAccount(System.Guid userId, string accessToken)
    {
        var repository = _cache.GetOrAdd(userId, id => new BrokerRepository(id, accessToken, new BrokerPersistence()));
        // The cache is keyed by user id only, so the token is replaced on every lookup. Later
        // saves then use the latest session rather than the one captured at creation.
        repository._accessToken = accessToken;
        return repository;
    }

    private BrokerRepository(System.Guid userId, string accessToken, BrokerPersistence persistence)
    {
        _userId = userId;
        _accessToken = accessToken;
        _persistence = persistence;
        _brokers = _persistence.Load(userId, accessToken);
    }

    /// <summary>
    /// Returns the live list, not a copy, so callers see later changes.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<CYSAREN.Domain.Entities.Broker> GetAll() => _brokers;

    public bool Add(CYSAREN.Domain.Entities.Broker broker)
    {
        // Duplicates are detected by the exact name ignoring case. For example, Bit2Me and BIT2ME
        // clash, but Bit 2 Me does not.
        if (Exists(broker.Name))
        {
            return false;
        }

        _brokers.Add(broker);
        Save();
        return true;
    }

    public void Update(CYSAREN.Domain.Entities.Broker broker)
    {
        var existing = _brokers.FirstOrDefault(x => x.Id == broker.Id);
        // An unknown Id is ignored and nothing is saved.
        if (existing is null)
        {
            return;
        }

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

        Save();
    }

    public void Remove(CYSAREN.Domain.Entities.Broker broker)
    {
        // Saves even when the broker was not in the list.
        _brokers.Remove(broker);
        Save();
    }

    public CYSAREN.Domain.Entities.Broker? Find(string name)
        => _brokers.FirstOrDefault(x =>
            x.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));

    public bool Exists(string name)
        => _brokers.Any(x =>
            x.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns false when a session exists and the remote write failed or threw. Add, Update and
    /// Remove do not check this result.
    /// </summary>
    public bool Save() => _persistence.Save(_brokers, _userId, _accessToken);
}
