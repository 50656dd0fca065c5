/*
 * Exercises MobileCommandHandler's create and delete paths on the static StrategyContext and
 * AccountContext. The two create tests reset both contexts in finally, so later tests start empty.
 * The handler gets delegates that return null or do nothing, and StrategyOperations gets an engine
 * factory that throws. DoCreateSelfStrategy throws once the strategy is stored, so creation is
 * checked through the item left in AllStrategies rather than through the call's result.
 */
using System.Text.Json;
using HtsClient.Globals;
using HtsClient.Operations;
using HtsClient.Services;
using RenlaTix.Shared.Enums;

namespace HtsClient.Tests.Mobile;

/// <summary>
/// A self strategy the phone creates goes through MobileCommandHandler to StrategyOperations (as the bridge hands it on).
/// </summary>
public class MobileSelfStrategyTests
{
    [Fact]
    public void A_phone_strategy_on_a_us_stock_is_an_overseas_strategy()
    {
        StrategyContext.Initialize();
        AccountContext.MyAccountBalance.dpo = 10_000_000;
        try
        {
            var handler = new MobileCommandHandler(() => null, () => null, () => null, () => "", (_, _, _) => Task.CompletedTask);
            handler.SetStrategyOperations(new StrategyOperations(() => throw new InvalidOperationException("no engine in tests")));
            var data = JsonSerializer.Deserialize<Dictionary<string, object>>(
                """{"stockCode":"AAPL","stockName":"Apple","allocatedMoney":1000000,"buySlots":[{"price":190.5}]}""");

            // Creating succeeds; running it needs the WPF dispatcher, which the test host lacks.
            Assert.ThrowsAny<Exception>(() => handler.DoCreateSelfStrategy(data));
            // The test reads back the market the handler chose for this code from the stored item,
            // since the create call itself throws.
            Assert.Equal(MarketType.Overseas, StrategyContext.AllStrategies.Single(s => s.StockCode == "AAPL").Market);
        }
        finally
        {
            StrategyContext.Initialize();
            // Putting dpo back to 0 keeps this deposit from reaching other tests that share
            // AccountContext.
            AccountContext.MyAccountBalance.dpo = 0;
        }
    }

    [Fact]
    public void A_percent_stop_loss_is_measured_from_the_priced_buy_slots_only()
    {
        StrategyContext.Initialize();
        AccountContext.MyAccountBalance.dpo = 10_000_000;
        try
        {
            var handler = new MobileCommandHandler(() => null, () => null, () => null, () => "", (_, _, _) => Task.CompletedTask);
            handler.SetStrategyOperations(new StrategyOperations(() => throw new InvalidOperationException("no engine in tests")));
            var data = JsonSerializer.Deserialize<Dictionary<string, object>>(
                """{"stockCode":"005930","allocatedMoney":1000000,"buySlots":[{"price":0,"isMarket":true},{"price":10000}],"stopLossPercent":-5}""");

            Assert.ThrowsAny<Exception>(() => handler.DoCreateSelfStrategy(data));
            // Only the 10,000 slot carries a price, because the market slot has 0. A -5 percent
            // stop therefore lands at 10,000 × 0.95 = 9,500. If the zero-priced slot were averaged
            // in, the base would be 5,000 and the stop 4,750. The comparison is to six decimal
            // places.
            Assert.Equal(9_500, StrategyContext.AllStrategies.Single().StopLossSlots.Single().Price, 6);
        }
        finally
        {
            StrategyContext.Initialize();
            AccountContext.MyAccountBalance.dpo = 0;
        }
    }

    [Fact]
    public void A_strategy_is_deleted_by_its_id_without_the_strategy_service()
    {
        StrategyContext.Initialize();
        var handler = new MobileCommandHandler(() => null, () => null, () => null, () => "", (_, _, _) => Task.CompletedTask);
        var item = new HtsClient.Models.Strategy.StrategyItem { StockCode = "005930", StockName = "삼성전자" };
        // The item is put straight into AllStrategies, so the delete has something to find without
        // going through creation.
        StrategyContext.AllStrategies.Add(item);

        // This handler has no StrategyOperations set, yet deletion by the strategyId key works and
        // reports through the ok field of its result.
        Assert.True(handler.DoDeleteStrategy(new() { ["strategyId"] = item.StrategyId }).ok);
        Assert.Empty(StrategyContext.AllStrategies);
    }
}
