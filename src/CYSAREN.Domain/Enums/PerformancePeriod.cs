/*
 * Time windows for performance figures; All is zero, the default.
 */
namespace CYSAREN.Domain.Enums;

public enum PerformancePeriod
{
    All = 0,
    YearToDate,
    PreviousYear,
    ByYear,
    ByYearRange,
    QuarterToDate,
    PreviousQuarter,
    MonthToDate,
    PreviousMonth,
    EspecificMonth,
    DateRange
}
