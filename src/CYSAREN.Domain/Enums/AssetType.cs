/*
 * Kinds of tradable instrument an Asset's Type can hold.
 */
namespace CYSAREN.Domain.Enums;

public enum AssetType
{
    Stock,
    ETF,
    Fund,
    Bond,
    Option,
    Future,
    Crypto,
    Cash,
    REIT,
    Warrant,
    CFD,
    Commodity,
    Index
}
