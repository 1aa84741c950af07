/*
 * Defines two match levels for duplicates, Exact and Similar, with Exact first.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Analytics;

public enum DuplicateMatchLevel
{
    Exact,
    Similar
}
