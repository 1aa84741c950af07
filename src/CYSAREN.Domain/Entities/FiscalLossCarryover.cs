/*
 * Loss still to offset from one origin year, optionally tied to an owner.
 */
namespace CYSAREN.Domain.Entities;

public sealed class FiscalLossCarryover
{
    public Guid? OwnerUserId { get; set; }
    public int OriginYear { get; set; }
    public decimal RemainingAmount { get; set; }
}
