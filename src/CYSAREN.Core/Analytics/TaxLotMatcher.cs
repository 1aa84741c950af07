using CYSAREN.Core.CostBasis;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Analytics;

/// <summary>
/// One tax lot matched to a sale for the buyer/seller model: how much was sold from this buy, at what
/// cost, on what date. Aggregated per (sell, asset) it yields realised gain/loss; cumulating those per
/// fiscal year yields the base del ahorro for IRPF.
/// </summary>
public sealed class RealizedLotMatch
{
    public Asset Asset { get; set; } = null!;
    public DateTime BuyDate { get; set; }
    public DateTime SellDate { get; set; }
    public decimal Quantity { get; set; }
    public decimal BuyUnitPrice { get; set; }
    public decimal SellUnitPrice { get; set; }
    public decimal CostBasis { get; set; }
    public decimal SaleValue { get; set; }
    public decimal Profit => SaleValue - CostBasis;

    /// <summary>The transaction of the buy lot the matched quantity came from.</summary>
    public Guid BuyTransactionId { get; set; }

    /// <summary>The sale transaction the matched quantity belongs to.</summary>
    public Guid SellTransactionId { get; set; }

    /// <summary>
    /// True when this lot was a sale that landed within two calendar months of a same-asset BUY — see
    /// <see cref="TaxLotMatcher.ApplyTwoMonthRule"/>. The realised loss is kept on the row (so the user
    /// asks "what did I lose?") but excluded from the savings base the tax estimator computes.
    /// </summary>
    public bool LossDisallowed { get; set; }
}

/// <summary>
/// The part of a return of capital that exceeds the remaining cost of the open lots, in portfolio
/// currency.
/// </summary>
public sealed record CapitalReturnExcess(CorporateAction Action, decimal ExcessPortfolioCurrency);

/// <summary>
/// Matches Portfolio-currency sales against open BUY lots (FIFO) using the same
/// normalised price space as <see cref="CostCalculator"/>, adjusting open lots for
/// corporate actions, then applies the two-month rule for securities:
/// a loss sale with another BUY of the same asset within two months of it is disallowed.
/// </summary>
public static class TaxLotMatcher
{
   private sealed record TimelineEvent(DateTime Date, Transaction? Transaction, CorporateAction? Action);
   /// <summary>
   /// Mutable on purpose: sells shrink Quantity, and corporate actions rescale Quantity and
   /// UnitCost in place.
   /// </summary>
   private sealed class OpenLot
   {
      public DateTime Date;
      public decimal Quantity;
      public decimal UnitCost;
      public Transaction Transaction = null!;
   }

   /// <summary>
   /// Runs the full match only to collect the excesses; the lot matches themselves are discarded.
   /// </summary>
   public static List<CapitalReturnExcess> CapitalReturnExcesses(
      IEnumerable<Transaction> transactions,
      IEnumerable<CorporateAction> corporateActions)
   {
      var excesses = new List<CapitalReturnExcess>();
      Match(transactions, corporateActions, excesses);
      return excesses;
   }

   public static List<RealizedLotMatch> Match(
      IEnumerable<Transaction> transactions,
      IEnumerable<CorporateAction>? corporateActions = null,
      List<CapitalReturnExcess>? capitalReturnExcesses = null)
   {
      ArgumentNullException.ThrowIfNull(transactions);
      var matches = new List<RealizedLotMatch>();
      // Actions without an Asset cannot be tied to an asset group, so they are dropped before
      // grouping.
      var actions = (corporateActions ?? Enumerable.Empty<CorporateAction>())
         .Where(a => a.Asset != null)
         .ToList();

      // Only Buy and Sell build lots; every other transaction type is ignored here.
      var events = transactions
         .Where(t => t.Asset != null &&
                     (t.Type == TransactionType.Buy || t.Type == TransactionType.Sell))
         .GroupBy(t => t.Asset!.Id);

      foreach (var assetGroup in events)
      {
         var assetActions = actions.Where(a => a.Asset!.Id == assetGroup.Key).ToList();
         // Within one day, transactions go before corporate actions and buys before sells. A split
         // on a sale day therefore applies after that sale, and Id breaks any remaining tie so
         // reruns match the same way.
         var timeline = assetGroup
            .Select(t => new TimelineEvent(t.Date, t, null))
            .Concat(assetActions.Select(a => new TimelineEvent(a.Date, null, a)))
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Transaction == null ? 1 : 0) // Same-day transactions happen before CAs
            .ThenBy(e => e.Transaction?.Type == TransactionType.Sell ? 1 : 0) // Same-day buys before sells
            .ThenBy(e => e.Transaction?.Id ?? e.Action!.Id)
            .ToList();

         var openLots = new List<OpenLot>();

         foreach (var timelineEvent in timeline)
         {
            if (timelineEvent.Action != null)
            {
                var applied = ApplyCorporateActionToLots(openLots, timelineEvent.Action);
                // Only a positive excess is recorded, and only when the caller passed a list.
                if (applied > 0)
                    capitalReturnExcesses?.Add(new CapitalReturnExcess(timelineEvent.Action, applied));
                continue;
            }

            // It's a Transaction
            var actualTx = timelineEvent.Transaction!;
            if (actualTx.Type == TransactionType.Buy)
            {
               openLots.Add(new OpenLot
               {
                  Date = actualTx.Date,
                  Quantity = actualTx.Quantity,
                  UnitCost = CostCalculator.GetUnitCost(actualTx),
                  Transaction = actualTx
               });
               continue;
            }

            // FIFO: each sell consumes the oldest open lot first. Any quantity left once lots run
            // out produces no match row and opens no short lot.
            var remaining = actualTx.Quantity;
            while (remaining > 0 && openLots.Count > 0)
            {
               var lot = openLots[0];
               var matched = Math.Min(lot.Quantity, remaining);
               var saleValue = CostCalculator.GetPortfolioSaleValue(
                  actualTx,
                  matched);

               matches.Add(new RealizedLotMatch
               {
                  Asset = actualTx.Asset!,
                  BuyDate = lot.Date,
                  SellDate = actualTx.Date,
                  Quantity = matched,
                  BuyUnitPrice = lot.UnitCost,
                  SellUnitPrice = matched > 0 ? saleValue / matched : 0m,
                  CostBasis = matched * lot.UnitCost,
                  SaleValue = saleValue,
                  BuyTransactionId = lot.Transaction.Id,
                  SellTransactionId = actualTx.Id
               });

               lot.Quantity -= matched;
               remaining -= matched;
               // Exhausted lots are removed so openLots[0] is always the oldest lot still open. A
               // zero-quantity buy still leaves one zero-quantity match row before it goes.
               if (lot.Quantity <= 0) openLots.RemoveAt(0);
            }
         }
      }

      // A return of capital on an asset with no buys or sells never reaches a timeline, so its
      // whole reduction counts as excess here.
      if (capitalReturnExcesses != null)
      {
         var assetsWithTrades = events.Select(g => g.Key).ToHashSet();
         foreach (var action in actions.Where(a => a.Type == CorporateActionType.ReturnOfCapital && a.CapitalReturnAmount > 0 && !assetsWithTrades.Contains(a.Asset!.Id)))
         {
             capitalReturnExcesses.Add(new CapitalReturnExcess(action, action.CostBasisReductionPortfolioCurrency));
         }
      }

      return matches.OrderBy(m => m.Asset.Ticker).ThenBy(m => m.SellDate).ToList();
   }

   /// <summary>
   /// Applies the ratio first and then the cost-basis reduction. Only a ReturnOfCapital yields a
   /// non-zero excess; with no open lots it returns the whole reduction and other actions do
   /// nothing.
   /// </summary>
   private static decimal ApplyCorporateActionToLots(List<OpenLot> openLots, CorporateAction action)
   {
       var isCR = action.Type == CorporateActionType.ReturnOfCapital;
       if (openLots.Count == 0) return isCR ? action.CostBasisReductionPortfolioCurrency : 0m;

       decimal excess = 0;
       // Ratio 2 turns 10 @ 30 into 20 @ 15, so lot cost is unchanged. A ratio of 1 or less than
       // or equal to 0 leaves lots untouched.
       if (action.Ratio > 0 && action.Ratio != 1m)
       {
           foreach (var lot in openLots)
           {
               lot.Quantity *= action.Ratio;
               lot.UnitCost /= action.Ratio;
           }
       }

       if (action.CostBasisReduction > 0)
       {
           decimal totalHistoricalCost = openLots.Sum(l => l.Quantity * l.UnitCost);
           if (isCR)
           {
               // Example: a reduction of 1,200 against 1,000 of remaining cost gives an excess of
               // 200.
               excess = Math.Max(0m, action.CostBasisReductionPortfolioCurrency - Math.Max(0m, totalHistoricalCost));
           }

           decimal totalReduction = action.CostBasisReductionPortfolioCurrency; 
           // The reduction is spread pro rata to lot cost and capped at each lot's cost. Lots
           // costing 600 and 400 with a reduction of 500 drop by 300 and 200.
           if (totalHistoricalCost > 0)
           {
               foreach (var lot in openLots)
               {
                   // Zero-quantity lots are skipped so the division on the unit-cost line never
                   // divides by zero.
                   if (lot.Quantity <= 0) continue;
                   decimal lotValue = lot.Quantity * lot.UnitCost;
                   decimal lotProportion = lotValue / totalHistoricalCost;
                   decimal reduction = Math.Min(lotValue, totalReduction * lotProportion);
                   decimal newLotValue = Math.Max(0m, lotValue - reduction);
                   lot.UnitCost = newLotValue / lot.Quantity;
               }
           }
       }
       return excess;
   }

   /// <summary>
   /// Flags loss rows when another buy of the same asset falls within two months before or after
   /// the sale date, both ends inclusive. The buy that supplied the matched lot does not count
   /// against its own sale.
   /// </summary>
   public static void ApplyTwoMonthRule(List<RealizedLotMatch> matches, IEnumerable<Transaction> allTransactions)
   {
      ArgumentNullException.ThrowIfNull(matches);
      ArgumentNullException.ThrowIfNull(allTransactions);

      var buyWindowsByAsset = allTransactions
         .Where(t => t.Type == TransactionType.Buy && t.Asset != null)
         .GroupBy(t => t.Asset!.Id)
         .ToDictionary(
            g => g.Key,
            g => g.Select(t => (t.Id, t.Date)).ToList());

      foreach (var match in matches)
      {
         // A zero result counts as no loss and is never flagged.
         if (match.Profit >= 0) continue; // Only loss sales are disallowed
         if (!buyWindowsByAsset.TryGetValue(match.Asset.Id, out var buys)) continue;

         var windowStart = match.SellDate.AddMonths(-2);
         var windowEnd = match.SellDate.AddMonths(2);

         var hasOverlappingBuy = buys.Any(b =>
            b.Id != match.BuyTransactionId &&
            b.Date >= windowStart &&
            b.Date <= windowEnd);

         if (hasOverlappingBuy)
         {
            match.LossDisallowed = true;
         }
      }
   }
}
