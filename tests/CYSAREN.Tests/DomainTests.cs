/*
 * Exercises the domain services for corporate actions: registering and applying an action with a
 * history snapshot, validation, the full rights lifecycle of a capital increase, the split
 * calculator that settles fractions in cash, and merging of per-asset price history. Each test
 * builds its own portfolio. Several then rebuild positions with CoreFactory.PortfolioEngine to
 * check that a registered action reaches them.
 */
using CYSAREN.Core.Factory;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Domain.Services;
using Xunit;

namespace CYSAREN.Tests;

public class DomainTests
{
    [Fact]
    public void CorporateActionService_RegistersOnceAndRecordsSnapshot()
    {
        var a = new Asset { Ticker = "AAA" };
        var pf = new Portfolio { Transactions = [new Transaction { Asset = a, Type = TransactionType.Buy, Date = new(2024, 1, 10), Quantity = 10, Price = 10 }] };
        // Rebuilt first so the portfolio holds a position when the split is applied and its
        // snapshot is taken.
        CoreFactory.PortfolioEngine.Rebuild(pf);
        var split = new CorporateAction { Asset = a, Date = new(2024, 3, 1), Type = CorporateActionType.Split, Ratio = 2 };
        var service = new CorporateActionService();

        Assert.True(service.Register(pf, split));
        // Applying after registering does not add a second copy, as the single-element check
        // shows, but it records one snapshot at the action's date.
        Assert.True(service.Apply(pf, split));
        Assert.Same(split, Assert.Single(pf.CorporateActions));
        var snapshot = Assert.Single(pf.History);
        // The snapshot values come from the ten shares at 10 held before the split.
        Assert.Equal((new DateTime(2024, 3, 1), 100m, 100m), (snapshot.Date, snapshot.TotalCost, snapshot.MarketValue));

        CoreFactory.PortfolioEngine.Rebuild(pf);
        // The split shows in positions once they are rebuilt, doubling 10 shares to 20.
        Assert.Equal(20m, pf.Positions[0].Quantity);
    }

    [Fact]
    public void Validation_RejectsBadActions()
    {
        var a = new Asset { Ticker = "AAA" };
        var ok = new CorporateAction { Asset = a, Date = new(2024, 3, 1), Type = CorporateActionType.Split, Ratio = 2 };
        Assert.True(CorporateActionValidationService.IsValid(ok));
        // A zero ratio, with the type left at its default, is rejected.
        Assert.False(CorporateActionValidationService.IsValid(new CorporateAction { Asset = a, Date = new(2024, 3, 1), Ratio = 0 }));
        Assert.False(CorporateActionValidationService.IsValid(new CorporateAction { Asset = a, Ratio = 2 })); // sin fecha
        // Selling more rights than were assigned is invalid.
        Assert.False(CorporateActionValidationService.IsValidRights(new CorporateAction { RightsAssigned = 5, RightsSold = 6 }));

        // Devolución sin importe: rechazada y no registrada.
        var pf = new Portfolio();
        var bad = new CorporateAction { Asset = a, Date = new(2024, 5, 1), Type = CorporateActionType.ReturnOfCapital };
        var ex = Assert.Throws<ArgumentException>(() => new CorporateActionService().Register(pf, bad));
        // Register validates before adding, so the rejected action never enters CorporateActions.
        Assert.StartsWith("El importe devuelto debe ser mayor que cero.", ex.Message);
        Assert.Empty(pf.CorporateActions);
        // An action with a date but no asset fails validation.
        Assert.Throws<ArgumentException>(() => CorporateActionValidationService.Validate(new CorporateAction { Date = new(2024, 5, 1) }));
    }

    [Fact]
    public void CapitalIncrease_RightsLifecycle()
    {
        var a = new Asset { Ticker = "AAA", Currency = "EUR" };
        var pf = new Portfolio { Transactions = [new Transaction { Asset = a, Type = TransactionType.Buy, Date = new(2024, 1, 10), Quantity = 100, Price = 10 }] };
        var service = new CapitalIncreaseService();

        var action = service.Create(a, new DateTime(2024, 3, 1), 0m, 8m);
        // Available rights start at the 100 assigned. Purchases add to them, while sales, exercise
        // and expiry subtract.
        service.AssignRights(pf, action, 100);
        service.PurchaseRights(pf, action, 20, 0.5m, 1m, 0.1m);   // 10 + 1 + 0,1
        service.SellRights(pf, action, 30, 0.6m, 1m);             // 18 − 1
        // Available rights are 100 + 20 − 30 = 90. The net sale is 30 × 0.6 − 1 = 17. The purchase
        // cost is 20 × 0.5 + 1 + 0.1 = 11.1.
        Assert.Equal((90m, 17m, 11.1m), (service.GetAvailableRights(action), service.GetNetRightsSale(action), service.GetRightsPurchaseCost(action)));

        service.ExerciseRights(pf, action, 80, 10, 8m);             // 10 acciones × 8
        // Exercising 80 rights leaves 90 − 80 = 10 available and yields 10 shares for a
        // subscription of 80.
        Assert.Equal((10m, 10m, 80m), (service.GetAvailableRights(action), service.GetNewShares(action), service.GetSubscriptionAmount(action)));
        Assert.Equal(-74.1m, service.GetNetCashFlow(action));       // 17 − 11,1 − 80
        // Only 10 rights remain, so 11 cannot be exercised.
        Assert.False(service.CanExerciseRights(action, 11));

        service.ExpireRights(pf, action, 10);
        Assert.False(service.HasAvailableRights(action));
        // After expiry no rights are available, so any further sale throws.
        Assert.Throws<InvalidOperationException>(() => service.SellRights(pf, action, 1, 1m));

        // Una sola acción registrada; la suscripción entra como compra: 110 acciones, coste 1.000 + 80.
        Assert.Same(action, Assert.Single(pf.CorporateActions));
        CoreFactory.PortfolioEngine.Rebuild(pf);
        Assert.Equal((110m, 1080m), (pf.Positions[0].Quantity, pf.Positions[0].TotalCost));
    }

    [Fact]
    public void Calculator_SplitWithFractionSettledInCash()
    {
        // A ratio of 1.5 on 25 shares, with a settlement price for the leftover fraction.
        var action = new CorporateAction { Type = CorporateActionType.RatioSplit, Ratio = 1.5m, QuantityBefore = 25, SettlementPrice = 20 };

        CorporateActionCalculator.Calculate(action);

        // 25 × 1,5 = 37,5 → 37 acciones y 0,5 liquidada a 20.
        Assert.Equal((37m, 0.5m, 10m), (action.QuantityAfter, action.FractionalQuantity, action.CashSettlement));
        // A zero ratio is rejected with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => CorporateActionCalculator.CalculateQuantityAfter(10, 0));
    }

    [Fact]
    public void PriceHistory_MergeReplacesSameDayAndSorts()
    {
        var id = Guid.NewGuid();
        var pf = new Portfolio();

        // The first batch includes a point with a time of day, and the second batch has a point
        // for that same day.
        pf.MergeAssetPriceHistory(id, "AAA", [(new DateTime(2024, 1, 3, 15, 0, 0), 10m), (new DateTime(2024, 1, 1), 9m)]);
        pf.MergeAssetPriceHistory(id, "AAA.MC", [(new DateTime(2024, 1, 3), 11m), (new DateTime(2024, 1, 2), 10.5m)]);

        // Merged points are sorted by date, the same-day point from the later batch replaces the
        // earlier one, and the stored date has no time part.
        Assert.Equal(
            [(new DateTime(2024, 1, 1), 9m), (new DateTime(2024, 1, 2), 10.5m), (new DateTime(2024, 1, 3), 11m)],
            pf.GetAssetPriceHistory(id).Select(p => (p.Date, p.Close)));
        // There is one history per asset id, carrying the ticker from the latest merge.
        Assert.Equal("AAA.MC", Assert.Single(pf.AssetPriceHistories).Ticker);
        // An unknown id gives an empty list.
        Assert.Empty(pf.GetAssetPriceHistory(Guid.NewGuid()));
    }
}
