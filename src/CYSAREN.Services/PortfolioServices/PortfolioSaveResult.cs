namespace CYSAREN.Services.PortfolioServices;

/// <summary>Resultado de guardar las carteras (local y, con sesión, copia en la nube).</summary>
public sealed class PortfolioSaveResult
{
    /// <summary>
    /// Saved also covers a save with no session, where only the local file is written.
    /// </summary>
    public PortfolioSaveStatus Status { get; init; }

    // Mensaje para el usuario (vacío si se guardó todo).
    public string Message { get; init; } = string.Empty;
}
