/*
 * Carries the version and server-load flag passed to every portfolio load and save.
 */
namespace CYSAREN.Services.PortfolioServices

{
    public sealed class PortfolioSyncState
    {
        public string? Version { get; set; }

        public bool LoadedFromServer { get; set; }
    }
}
