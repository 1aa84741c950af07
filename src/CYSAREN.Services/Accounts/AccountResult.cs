using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.Accounts;

/// <summary>
/// Resultado de una operación de cuenta: éxito con el usuario resultante (<see cref="User"/>)
/// o fallo con el mensaje para el usuario (<see cref="Error"/>).
/// </summary>
public sealed class AccountResult
{
    public bool Success { get; }

    public string? Error { get; }

    public User? User { get; }

    /// <summary>
    /// Private, so results come only from Ok or Fail. Success pairs with a user and failure with a
    /// message, never both.
    /// </summary>
    private AccountResult(bool success, string? error, User? user)
    {
        Success = success;
        Error = error;
        User = user;
    }

    public static AccountResult Ok(User user) => new(true, null, user);

    public static AccountResult Fail(string error) => new(false, error, null);
}
