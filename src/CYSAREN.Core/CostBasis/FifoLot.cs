/*
 * Holds one lot's remaining quantity, unit cost and short flag.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.CostBasis;

internal sealed class FifoLot
{
    public decimal Quantity { get; set; }

    public decimal UnitCost { get; set; }

    public bool IsShort { get; set; }
}
