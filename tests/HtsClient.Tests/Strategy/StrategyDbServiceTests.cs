/*
 * Runs the admin side of shared strategies end to end against the in-process server. Drafts are
 * saved and edited, published into numbered versions, then withdrawn or deleted. Meanwhile a
 * second, connected TcpPushService collects every pushed message into a BlockingCollection. Next
 * takes pushes in arrival order, so the tests expect one message per publish or withdraw. The
 * Version on a StrategyItem is the shared state: publishing raises it, and a publish from an item
 * still holding an older version is refused.
 */
using System.Collections.Concurrent;
using HtsClient.Models.Strategy;
using HtsClient.Services;
using Newtonsoft.Json.Linq;
using RenlaTix.Shared.Enums;

namespace HtsClient.Tests.Strategy;

/// <summary>
/// The admin's strategy jobs through StrategyDbService against the stand-in strategy server, with a connected
/// TcpPushService watching what the server pushes. (StrategyDbService gets its own, unconnected TcpPushService:
/// its HandleTcpMessage hands work to the WPF Dispatcher, which cannot load here.)
/// </summary>
[Collection("server")]
public class StrategyDbServiceTests
{
    /// <summary>
    /// The fixture is taken only so the collection has started the server and set its address
    /// variables before any service here is built.
    /// </summary>
    public StrategyDbServiceTests(ServerFixture _) { }

    static StrategyItem NewStrategy(double buyPrice)
    {
        // Each item gets a fresh GUID in N format as its id, so tests sharing one server never
        // collide. It expires a day out in UTC and has a single buy slot at the given price.
        var item = new StrategyItem
        {
            StrategyId = Guid.NewGuid().ToString("N"), StockCode = "005930", StockName = "삼성전자",
            Market = MarketType.Domestic, Kind = "단기", BidAsk = StrategyBidAsk.NewBid, ExpiryAt = DateTime.UtcNow.AddDays(1),
        };
        item.BuySlots.Add(new PriceSlot { Index = 1, Price = buyPrice });
        return item;
    }

    static async Task<(TcpPushService, BlockingCollection<string>)> ListenAsync()
    {
        var push = new TcpPushService();
        var received = new BlockingCollection<string>();
        // The handler is attached before ConnectAsync, so messages arriving right after the
        // connection are not missed.
        push.MessageReceived += received.Add;
        await push.ConnectAsync();
        return (push, received);
    }

    static JObject Next(BlockingCollection<string> received)
    {
        // Waits up to ten seconds for the next push and fails with "no push message" if none
        // comes.
        Assert.True(received.TryTake(out var json, TimeSpan.FromSeconds(10)), "no push message");
        return JObject.Parse(json!);
    }

    [Fact]
    public async Task Admin_saves_a_draft_publishes_it_twice_and_clients_get_each_version()
    {
        var (push, received) = await ListenAsync();
        using var _ = push;
        using var db = new StrategyDbService(new TcpPushService());
        var item = NewStrategy(70000);

        Assert.Equal((true, ""), await db.SaveDraftAsync(item));   // new: POST
        // A draft stays at Version 0 however often it is saved; only publishing advances it.
        Assert.Equal(0, item.Version);
        item.BuySlots[0].Price = 69000;
        Assert.Equal((true, ""), await db.SaveDraftAsync(item));   // edit: PUT
        var listed = (await db.LoadAdminStrategiesAsync()).Single(s => s.StrategyId == item.StrategyId);
        Assert.Equal(StrategyStatus.Draft, listed.Status);
        Assert.Equal(StrategyBidAsk.NewBid, listed.BidAsk);
        // The admin list reflects the edit, so the PUT replaced the slot price 70000 with 69000.
        Assert.Equal(69000, listed.BuySlots.Single().Price);

        // Publishing the draft takes it from 0 to 1. The push carries that version and the slots
        // as a JSON string, which is why 69000 is searched for inside slots_json.
        Assert.Equal((true, ""), await db.PublishStrategyAsync(item));
        Assert.Equal(1, item.Version);
        var msg = Next(received);
        Assert.Equal("strategy_published", (string?)msg["type"]);
        Assert.Equal(item.StrategyId, (string?)msg["data"]!["id"]);
        Assert.Equal(1, (int)msg["data"]!["version"]!);
        Assert.Contains("69000", (string?)msg["data"]!["slots_json"]);

        item.BuySlots[0].Price = 68000;
        // A second publish with a change summary yields version 2 and sends that summary in the
        // push.
        Assert.Equal((true, ""), await db.PublishStrategyAsync(item, "1차 매수가 하향"));
        Assert.Equal(2, item.Version);
        msg = Next(received);
        Assert.Equal(2, (int)msg["data"]!["version"]!);
        Assert.Equal("1차 매수가 하향", (string?)msg["data"]!["change_summary"]);
        Assert.Equal(StrategyStatus.Published,
            (await db.LoadAdminStrategiesAsync()).Single(s => s.StrategyId == item.StrategyId).Status);

        // A subscriber loads the slots of the version it accepted.
        var subscribed = new StrategyItem { StrategyId = item.StrategyId };
        // Version 1 still holds 69000 even though version 2 was published with 68000. Version 3
        // was never published, so loading it returns false.
        Assert.True(await db.LoadVersionSlotsAsync(subscribed, 1));
        Assert.Equal(69000, subscribed.BuySlots.Single().Price);
        Assert.False(await db.LoadVersionSlotsAsync(subscribed, 3));
    }

    [Fact]
    public async Task Stale_publish_is_refused_withdraw_is_pushed_and_drafts_can_be_deleted()
    {
        var (push, received) = await ListenAsync();
        using var _ = push;
        using var db = new StrategyDbService(new TcpPushService());
        var item = NewStrategy(50000);
        await db.SaveDraftAsync(item);
        await db.PublishStrategyAsync(item);
        Next(received);

        // Another admin screen still holds the draft (version 0): its publish must not overwrite version 1.
        var stale = NewStrategy(40000);
        stale.StrategyId = item.StrategyId;
        // This item shares the published id but claims version 0, which the server has already
        // moved past.
        stale.Version = 0;
        var (ok, error) = await db.PublishStrategyAsync(stale);
        Assert.False(ok);
        Assert.Contains("버전 충돌", error);
        // A refused publish leaves the caller's Version untouched.
        Assert.Equal(0, stale.Version);

        Assert.True(await db.WithdrawStrategyAsync(item.StrategyId));
        var msg = Next(received);
        Assert.Equal("strategy_withdrawn", (string?)msg["type"]);
        Assert.Equal(item.StrategyId, (string?)msg["data"]!["id"]);
        Assert.DoesNotContain(await db.LoadAdminStrategiesAsync(), s => s.StrategyId == item.StrategyId);
        // Withdrawal is checked from both sides: the admin list and the published list clients
        // read. A null published list counts as empty.
        Assert.DoesNotContain(await StrategyApiService.GetPublishedStrategiesAsync() ?? [], s => s.Id == item.StrategyId);
        // A second withdraw of the same id returns false.
        Assert.False(await db.WithdrawStrategyAsync(item.StrategyId));

        var draft = NewStrategy(30000);
        await db.SaveDraftAsync(draft);
        Assert.True(await db.DeleteDraftAsync(draft.StrategyId));
        Assert.DoesNotContain(await db.LoadAdminStrategiesAsync(), s => s.StrategyId == draft.StrategyId);
    }
}
