/*
 * Cost basis rules for a Portfolio; Portfolio defaults to Fifo.
 */
namespace CYSAREN.Domain.Enums;

public enum CostBasisMethod
{
    Fifo,
    AverageCost
}
