/*
 * Holds the user's portfolios as a single instance, which loads them from the repository on first
 * use. Each portfolio is wrapped in a PortfolioService whose Changed event triggers SaveAll, and
 * SaveAll writes every portfolio in one repository call. The manager tracks the active portfolio
 * and raises events around changes and saves. The user identity comes from the cloud account when
 * a Supabase account is in use; otherwise the local settings user is used. A migration step
 * reassigns ownership from local users to cloud users.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.Accounts;
using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.AssetServices;

namespace CYSAREN.Services.PortfolioServices
{
    /// <summary>
    /// Gerenciador de carteiras de investimentos do usuário.
    /// </summary>
    public sealed class PortfolioManager
    {
        /// <summary>
        /// The instance is created eagerly, and its constructor calls LoadAll, so the first access
        /// to Instance performs the repository load.
        /// </summary>
        private static readonly PortfolioManager _instance =
            new PortfolioManager();

        private readonly PortfolioRepository _repository =
            PortfolioRepository.Instance;

        public static PortfolioManager Instance => _instance;

        public PortfolioService? ActivePortfolio { get; private set; }

        public event Action? PortfolioChanged;

        public PortfolioSaveResult? LastSaveResult { get; private set; }

        public event Action<PortfolioSaveResult>? SaveCompleted;

        public bool IsSaving { get; private set; }

        public event Action? SaveStarted;

        public System.Collections.ObjectModel.ObservableCollection<PortfolioService> Portfolios { get; } =
            new();

        /// <summary>
        /// One sync state object is passed to every Load and Save call, so whatever the repository
        /// records in it carries from one call to the next.
        /// </summary>
        private readonly PortfolioSyncState _syncState =
            new PortfolioSyncState();

        private PortfolioManager()
        {
            LoadAll();
        }

        public PortfolioService CreatePortfolio(string name)
        {
            Portfolio portfolio = new Portfolio
            {
                Name = name,
                Owners =
                {
                    new PortfolioOwnership
                    {
                        // The creator becomes sole owner with 100 percent.
                        UserId = CurrentUserId(),
                        OwnershipPercentage = 100m,
                        Role = OwnershipRole.Owner
                    }
                }
            };

            PortfolioService service = new PortfolioService(portfolio);

            // From here on, any change in this portfolio saves all portfolios, not just this one.
            service.Changed += SaveAll;

            Portfolios.Add(service);

            ActivePortfolio = service;

            // The new portfolio is saved before PortfolioChanged is raised.
            SaveAll();

            PortfolioChanged?.Invoke();

            return service;
        }

        public void RemovePortfolio(PortfolioService portfolio)
        {
            // Unsubscribing first stops later changes to the removed service from triggering
            // saves.
            portfolio.Changed -= SaveAll;

            Portfolios.Remove(portfolio);

            if (ReferenceEquals(ActivePortfolio, portfolio))
            {
                // If the active portfolio is removed, the first remaining one becomes active, or
                // null when none are left.
                ActivePortfolio = Portfolios.FirstOrDefault();
            }

            SaveAll();

            PortfolioChanged?.Invoke();
        }

        public void SetActivePortfolio(PortfolioService portfolio)
        {
            // A portfolio that is not in the collection is ignored, and no event is raised.
            if (!Portfolios.Contains(portfolio))
            {
                return;
            }

            ActivePortfolio = portfolio;
            PortfolioChanged?.Invoke();
        }

        public void SaveAll()
        {
            // The finally block clears IsSaving even if Save throws. In that case the exception
            // propagates, and LastSaveResult and SaveCompleted are skipped, while SaveStarted has
            // already fired.
            IsSaving = true;
            SaveStarted?.Invoke();
            PortfolioSaveResult result;
            try
            {
                result = _repository.Save(
                    Portfolios.Select(p => p.CurrentPortfolio),
                    CurrentUserId(),
                    CurrentAccessToken(),
                    _syncState,
                    CurrentSession());
            }
            finally
            {
                IsSaving = false;
            }

            LastSaveResult = result;
            SaveCompleted?.Invoke(result);
        }

        /// <summary>
        /// Uses the signed-in cloud user's Id when there is one, and otherwise the local current
        /// user's Id.
        /// </summary>
        public static Guid CurrentUserId() =>
            AppAccountServices.Account.CurrentUser?.Id
            ?? Settings.UserService.Instance.CurrentUser.Id;

        /// <summary>
        /// Returns null for any account that is not a SupabaseAccountService.
        /// </summary>
        public static string? CurrentAccessToken() =>
            AppAccountServices.Account is SupabaseAccountService cloud
                ? cloud.Session.AccessToken
                : null;

        public static SupabaseSession? CurrentSession() =>
            AppAccountServices.Account is SupabaseAccountService cloud
                ? cloud.Session
                : null;

        public void LoadAll()
        {
            Portfolios.Clear();

            bool needsSave = false;

            foreach (Portfolio portfolio in _repository.Load(CurrentUserId(), CurrentAccessToken(), _syncState))
            {
                // A portfolio loaded without owners gets the current user as sole owner and causes
                // a single save once loading ends.
                if (portfolio.Owners.Count == 0)
                {
                    portfolio.Owners.Add(
                        new PortfolioOwnership
                        {
                            UserId = CurrentUserId(),
                            OwnershipPercentage = 100m,
                            Role = OwnershipRole.Owner
                        });

                    needsSave = true;
                }

                // Asset references are reconciled before the service wraps the portfolio.
                ReconcileAssetReferences(portfolio);

                PortfolioService service = new PortfolioService(portfolio);

                service.Changed += SaveAll;

                Portfolios.Add(service);
            }

            // The first loaded portfolio becomes active, or null when nothing was loaded.
            ActivePortfolio = Portfolios.FirstOrDefault();

            if (needsSave)
            {
                SaveAll();
            }
        }

        /// <summary>
        /// Replaces each transaction's asset with the repository's asset for the same ticker when
        /// one is found, so those transactions share that object. An asset with no match is added
        /// to the repository.
        /// </summary>
        private static void ReconcileAssetReferences(Portfolio portfolio)
        {
            foreach (Transaction transaction in portfolio.Transactions)
            {
                if (transaction.Asset == null)
                {
                    continue;
                }

                Asset? central = AssetRepository.Instance.Find(transaction.Asset.Ticker);

                if (central != null)
                {
                    transaction.Asset = central;
                }
                else
                {
                    AssetRepository.Instance.Add(transaction.Asset);
                }
            }
        }

        /// <summary>
        /// Raises the same event as NotifyPortfolioChanged.
        /// </summary>
        public void RaisePortfolioChanged()
        {
            PortfolioChanged?.Invoke();
        }

        public void NotifyPortfolioChanged()
        {
            PortfolioChanged?.Invoke();
        }

        /// <summary>
        /// Migra donos locais para usuarios da conta na nuvem.
        /// </summary>
        public async Task<int> MigrateLocalOwnersToCloudAsync()
        {
            // Returns 0 and changes nothing unless a Supabase account has a signed-in user.
            if (AppAccountServices.Account is not SupabaseAccountService cloud ||
                cloud.CurrentUser == null)
            {
                return 0;
            }

            List<Domain.Entities.User> localUsers =
                Settings.UserService.Instance.Users;

            Guid localDefaultId =
                Settings.UserService.Instance.CurrentUser.Id;

            Dictionary<Guid, Guid> remap = new();

            foreach (Domain.Entities.User localUser in localUsers)
            {
                // Only local users who own at least one portfolio are migrated.
                bool used = Portfolios.Any(p =>
                    p.CurrentPortfolio.Owners.Any(
                        o => o.UserId == localUser.Id));

                if (!used)
                {
                    continue;
                }

                // The local default user maps to the signed-in cloud user instead of a newly
                // created one.
                if (localUser.Id == localDefaultId)
                {
                    remap[localUser.Id] = cloud.CurrentUser.Id;
                    continue;
                }

                // Each other local user gets a new cloud user, created one at a time. If a call
                // throws, no owner has been changed yet, because remapping happens only after this
                // loop.
                Domain.Entities.User cloudUser =
                    await cloud.CreateUserAsync(
                        localUser.Name,
                        localUser.TaxId);

                remap[localUser.Id] = cloudUser.Id;
            }

            // When no local user owns anything, nothing is saved.
            if (remap.Count == 0)
            {
                return 0;
            }

            int reassigned = 0;

            foreach (PortfolioService service in Portfolios)
            {
                foreach (PortfolioOwnership owner in
                         service.CurrentPortfolio.Owners)
                {
                    // The count is per ownership entry, not per user: one user who owns three
                    // portfolios adds 3.
                    if (!remap.TryGetValue(
                            owner.UserId,
                            out Guid newUserId))
                    {
                        continue;
                    }

                    owner.UserId = newUserId;
                    reassigned++;
                }
            }

            // All reassignments are persisted in one save.
            SaveAll();

            return reassigned;
        }
    }
}
