/*
 * Links a user id to a share of a portfolio and a role.
 */
using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Entities;

public sealed class PortfolioOwnership
{
    public Guid UserId { get; set; }
    public decimal OwnershipPercentage { get; set; }
    public OwnershipRole Role { get; set; }
}
