using System.Globalization;
using HtsClient.Globals;
using HtsClient.Operations;
using RenlaTix.Shared.Contracts;

namespace HtsClient.Tests.Shell;

/// <summary>
/// A strategy the phone creates through StrategyOperations (as MainViewModel hands it to the bridge) keeps its
/// expiry in UTC like the desktop's, so on a Korean machine it shows the expiry the phone asked for.
/// </summary>
public class MobileStrategyExpiryTests
{
    [Fact]
    public void A_phone_strategy_for_six_hours_shows_its_expiry_six_hours_from_now_in_korean_time()
    {
        var tz = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Seoul");
        TimeZoneInfo.ClearCachedData();
        try
        {
            StrategyContext.Initialize();
            var ops = new StrategyOperations(() => throw new InvalidOperationException("no engine in tests"));
            var id = ops.CreateSelfStrategy(new SelfStrategyCreateRequest
            {
                StockCode = "005930", StockName = "삼성전자", ExpiryMinutes = 360, BuySlots = [new SlotSpec(1, 70_000)],
            }).Value;

            var shown = DateTime.ParseExact(StrategyContext.AllStrategies.Single(s => s.StrategyId == id).ExpiryAtText,
                "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.InRange(shown - DateTime.UtcNow.AddHours(9 + 6), TimeSpan.FromMinutes(-1), TimeSpan.FromMinutes(1));
        }
        finally
        {
            StrategyContext.Initialize();
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
