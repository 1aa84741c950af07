/*
 * Bit flags for dividend markets; combine them with |, and All sets all three.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AiServices;

[Flags]
public enum DividendMarkets
{
    None = 0,
    Spain = 1 << 0,
    UnitedStates = 1 << 1,
    Germany = 1 << 2,
    All = Spain | UnitedStates | Germany
}
