using System.Collections.Concurrent;
using HtsClient.Services;
using Newtonsoft.Json.Linq;

namespace HtsClient.Tests.Strategy;

[Collection("server")]
public class StrategyServerTests
{
    public StrategyServerTests(ServerFixture _) { }

    static JObject Next(BlockingCollection<string> received)
    {
        Assert.True(received.TryTake(out var json, TimeSpan.FromSeconds(10)), "no push message");
        return JObject.Parse(json!);
    }

    [Fact]
    public async Task Publish_and_withdraw_are_pushed_to_connected_clients()
    {
        using var push = new TcpPushService();
        var received = new BlockingCollection<string>();
        push.MessageReceived += received.Add;
        await push.ConnectAsync();

        var data = new StrategyData
        {
            Id = Guid.NewGuid().ToString("N"), StockCode = "005930", StockName = "삼성전자", Market = "Domestic",
            Kind = "단기", BidAsk = "NewBid", Status = "Draft", ExpiryAt = DateTime.UtcNow.AddDays(1),
            SlotsJson = "{\"BuySlots\":[{\"Index\":1,\"Price\":70000}]}",
        };
        Assert.True((await StrategyApiService.CreateStrategyAsync(data)).Success);
        Assert.True((await StrategyApiService.PublishStrategyAsync(data, "첫 송출")).Success);

        var msg = Next(received);
        Assert.Equal("strategy_published", (string?)msg["type"]);
        Assert.Equal(data.Id, (string?)msg["data"]!["id"]);
        Assert.Equal(1, (int)msg["data"]!["version"]!);
        Assert.Equal(data.SlotsJson, (string?)msg["data"]!["slots_json"]);
        Assert.Equal("첫 송출", (string?)msg["data"]!["change_summary"]);

        Assert.True(await StrategyApiService.WithdrawStrategyAsync(data.Id));
        msg = Next(received);
        Assert.Equal("strategy_withdrawn", (string?)msg["type"]);
        Assert.Equal(data.Id, (string?)msg["data"]!["id"]);
    }
}
