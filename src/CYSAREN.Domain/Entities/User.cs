/*
 * Account data for one person, with a new Id per instance and flags for registration, the local
 * default user, the owner account and the monthly digest.
 */
namespace CYSAREN.Domain.Entities;

public sealed class User
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public bool IsRegistered { get; set; }
    public bool IsLocalDefaultUser { get; set; }
    public bool IsOwnerAccount { get; set; }
    public bool MonthlyDigestEnabled { get; set; }
}
