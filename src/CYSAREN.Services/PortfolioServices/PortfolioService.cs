using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.PortfolioServices;

/// <summary>
/// Envoltorio de una cartera abierta: PortfolioManager guarda una por cartera y las guarda todas cuando
/// una avisa de un cambio (<see cref="Changed"/>).
/// </summary>
public sealed class PortfolioService
{
    public PortfolioService(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        // The portfolio's collections hold these handlers, so this wrapper lives as long as the
        // portfolio.
        CurrentPortfolio = portfolio;
        // Cada alta o baja de movimientos o de acciones corporativas es un cambio que hay que guardar.
        portfolio.Transactions.CollectionChanged += (_, _) => Changed?.Invoke();
        portfolio.CorporateActions.CollectionChanged += (_, _) => Changed?.Invoke();
    }

    public Portfolio CurrentPortfolio { get; }

    public event Action? Changed;
}
