/*
 * Position filters by open or closed state; All is zero.
 */
namespace CYSAREN.Domain.Enums;

public enum PositionStatusFilter
{
    All = 0,
    OnlyOpen,
    OnlyClosed,
    PartiallyClosed
}
