/*
 * Roles a portfolio owner can hold; Owner is the only one.
 */
namespace CYSAREN.Domain.Enums;

public enum OwnershipRole
{
    Owner
}
