/*
 * Kinds of Transaction; Buy is zero, so an unset type reads as Buy.
 */
namespace CYSAREN.Domain.Enums;

public enum TransactionType
{
    Buy,
    Sell,
    Dividend,
    Interest,
    Expenses,
    Incidence
}
