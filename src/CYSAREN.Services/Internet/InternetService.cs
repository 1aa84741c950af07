namespace CYSAREN.Services.Internet;

/// <summary>
/// Internet-connectivity check that always reports the connection
/// as available without doing any network call.
/// </summary>
public sealed class InternetService
{
    /// <summary>
    /// This is the single shared instance. The private constructor stops callers from creating
    /// others.
    /// </summary>
    public static InternetService Instance => _instance;

    /// <summary>Always true.</summary>
    public bool IsAvailable { get; private set; } = true;

    public DateTime LastCheck { get; private set; } = DateTime.Now;

    private InternetService()
    {
    }

    /// <summary>
    /// Marks the connection as available without
    /// performing any network operation.
    /// </summary>
    public Task<bool> CheckConnectionAsync()
    {
        IsAvailable = true;
        LastCheck = DateTime.Now;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Synchronous variant of <see cref="CheckConnectionAsync"/>.
    /// </summary>
    public bool CheckConnection()
    {
        IsAvailable = true;
        LastCheck = DateTime.Now;
        return true;
    }

    /// <summary>
    /// Set by the static initializer, so Instance is never null. Every caller sees the same
    /// IsAvailable and LastCheck.
    /// </summary>
    private static readonly InternetService _instance = new InternetService();
}
