/*
 * Fund ranking periods: year to date, semester, one year, full history.
 */
namespace CYSAREN.Services.MarketData;

public enum FundRankingPeriod
{
    Ytd,
    Semester,
    OneYear,
    FullHistory
}
