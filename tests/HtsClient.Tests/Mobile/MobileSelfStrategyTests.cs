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
            Assert.Equal(MarketType.Overseas, StrategyContext.AllStrategies.Single(s => s.StockCode == "AAPL").Market);
        }
        finally
        {
            StrategyContext.Initialize();
            AccountContext.MyAccountBalance.dpo = 0;
        }
    }
}
