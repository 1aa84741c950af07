/*
 * Answers questions about a portfolio's stored snapshot history and writes snapshots back into it,
 * always comparing by calendar day and ignoring time of day. The coverage checks build on
 * GetMissingDates, which walks each day of an inclusive range against the set of stored days.
 * GetHistoryAsync runs the same check, but every branch returns only the locally stored,
 * date-sorted snapshots. StoreSnapshot upserts by day, adding a snapshot only when no stored entry
 * shares its day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.PortfolioServices
{
    public sealed class HistoricalDataService
    {
        /// <summary>
        /// Held by reference; StoreSnapshot mutates this portfolio's History directly.
        /// </summary>
        private readonly Portfolio _portfolio;

        public HistoricalDataService(Portfolio portfolio)
        {
            ArgumentNullException.ThrowIfNull(portfolio);
            _portfolio = portfolio;
        }

        public bool HasLocalHistory(DateTime startDate, DateTime endDate)
        {
            return _portfolio.History.Any(x =>
                x.Date.Date >= startDate.Date &&
                x.Date.Date <= endDate.Date);
        }

        /// <summary>
        /// Example: stored days 1, 2 and 4 with a range of 1 to 4 pass the first and last bound
        /// checks but fail because day 3 is missing. A reversed range or an empty history returns
        /// false.
        /// </summary>
        public bool HasCompleteLocalHistory(DateTime startDate, DateTime endDate)
        {
            if (endDate.Date < startDate.Date)
                return false;

            var dates = _portfolio.History
                .Select(x => x.Date.Date)
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            if (dates.Count == 0)
                return false;

            if (dates.First() > startDate.Date)
                return false;

            if (dates.Last() < endDate.Date)
                return false;

            return GetMissingDates(startDate, endDate).Count == 0;
        }

        /// <summary>
        /// Returns the full timestamp of the earliest entry, or null when History is empty;
        /// GetLastLocalDate mirrors this for the latest entry.
        /// </summary>
        public DateTime? GetFirstLocalDate()
        {
            return _portfolio.History
                .OrderBy(x => x.Date)
                .Select(x => (DateTime?)x.Date)
                .FirstOrDefault();
        }

        public DateTime? GetLastLocalDate()
        {
            return _portfolio.History
                .OrderByDescending(x => x.Date)
                .Select(x => (DateTime?)x.Date)
                .FirstOrDefault();
        }

        public List<DateTime> GetMissingDates(DateTime startDate, DateTime endDate)
        {
            var localDates = _portfolio.History
                .Select(x => x.Date.Date)
                .ToHashSet();

            var missing = new List<DateTime>();
            // Inclusive on both ends. If endDate is before startDate the loop never runs and the
            // list is empty, so RequiresOnlineData reports false for a reversed range.
            for (var date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
            {
                if (!localDates.Contains(date))
                    missing.Add(date);
            }

            return missing;
        }

        public bool RequiresOnlineData(DateTime startDate, DateTime endDate)
        {
            return GetMissingDates(startDate, endDate).Count > 0;
        }

        public async Task<IReadOnlyList<PortfolioSnapshot>> GetHistoryAsync(
            DateTime startDate,
            DateTime endDate,
            bool allowOnlineData,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var localHistory = _portfolio.History
                .Where(x => x.Date.Date >= startDate.Date && x.Date.Date <= endDate.Date)
                .OrderBy(x => x.Date)
                .ToList();

            if (!RequiresOnlineData(startDate, endDate))
                return localHistory;

            if (!allowOnlineData)
                return localHistory;

            await Task.CompletedTask;
            return localHistory;
        }

        public void StoreSnapshot(PortfolioSnapshot snapshot)
        {
            ArgumentNullException.ThrowIfNull(snapshot);

            // Matches on day only and updates the first match; that entry keeps its Date and
            // object identity, and only the figures below are overwritten.
            var existing = _portfolio.History.FirstOrDefault(x => x.Date.Date == snapshot.Date.Date);
            if (existing is null)
            {
                _portfolio.History.Add(snapshot);
                return;
            }

            existing.TotalCost = snapshot.TotalCost;
            existing.MarketValue = snapshot.MarketValue;
            existing.Profit = snapshot.Profit;
            existing.RealizedProfit = snapshot.RealizedProfit;
            existing.TotalProfit = snapshot.TotalProfit;
            existing.Dividends = snapshot.Dividends;
            existing.ReturnPct = snapshot.ReturnPct;
        }

        public void StoreSnapshots(IEnumerable<PortfolioSnapshot> snapshots)
        {
            ArgumentNullException.ThrowIfNull(snapshots);

            // Applied in order, so when two incoming snapshots share a day the later one's figures
            // win.
            foreach (var snapshot in snapshots)
                StoreSnapshot(snapshot);
        }
    }
}
