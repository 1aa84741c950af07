/*
 * Builds the fixed crash-test portfolio with EUR as base currency from CrashTestData. Assets,
 * their transactions and the corporate-action scenarios are added first.
 * CoreFactory.PortfolioEngine.Rebuild runs last so it works on the complete input before the
 * portfolio is returned for verification.
 */
namespace CYSAREN.Services.Diagnostics
{
    using CYSAREN.Core.Factory;
    using CYSAREN.Domain.Entities;

    public static class CrashTestPortfolio
    {
        public static Portfolio Create()
        {
            var portfolio = new Portfolio
            {
                Name = "CRASH TEST 40 ACTIVOS",
                BaseCurrency = "EUR"
            };

            var assets = CrashTestData.CreateAssets();

            foreach (var t in
                     CrashTestData.CreateTransactions(assets))
            {
                portfolio.Transactions.Add(t);
            }

            CrashTestData.AddCorporateActionScenarios(
                portfolio,
                assets);

            CoreFactory.PortfolioEngine.Rebuild(portfolio);

            return portfolio;
        }
    }
}
