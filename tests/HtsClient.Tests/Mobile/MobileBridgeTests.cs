/*
 * Drives the desktop's mobile bridge end to end through the server fixture's SignalR relay, with a
 * hub connection playing the phone under a shared client id. Setup logs the broker service in,
 * takes its single account, registers order notifications, and loads the domestic stock list. It
 * then starts the bridge and waits for the phone-connected event before any test runs. Every
 * message the phone receives goes into one locked list that Received polls. Commands are matched
 * to their CommandResult by a fresh command id. Teardown disposes the phone, disconnects the
 * bridge and shuts the broker service down.
 */
using System.Text.Json;
using HtsClient.Globals;
using HtsClient.Models.Order;
using HtsClient.Operations;
using HtsClient.Services;
using Microsoft.AspNetCore.SignalR.Client;
using RenlaTix.Shared.Enums;

namespace HtsClient.Tests.Mobile;

/// <summary>
/// A phone (SignalR client) sends commands through the stand-in relay to MobileBridgeService, which runs them
/// with MobileCommandHandler against YuantaService on the broker stand-in. No engine: the test host cannot build one.
/// </summary>
[Collection("server")]
public class MobileBridgeTests(ServerFixture server) : IAsyncLifetime
{
    /// <summary>
    /// Both the bridge and the phone pass this id, which pairs them on the relay.
    /// </summary>
    const string ClientId = "27012345601";
    readonly YuantaService _yuanta = new();
    readonly MobileBridgeService _bridge = new();
    /// <summary>
    /// This list is filled from SignalR callback threads, so every read and write takes its lock.
    /// </summary>
    readonly List<(string method, JsonElement body)> _received = [];
    HubConnection _phone = null!;

    public async Task InitializeAsync()
    {
        // The static contexts are cleared so that Single() below sees only the account this login
        // loads.
        AccountContext.Accounts.Clear();
        StockContext.StockItems.Clear();
        AccountContext.NoChegyolBalance.Clear();
        Assert.True((await _yuanta.Login(false, false, "user", "pw", "")).Item1);
        await _yuanta.LoadAccountList();
        // Single() throws unless exactly one account was loaded. That account gets a password and
        // is marked logged in before the bridge starts.
        AccountContext.Accounts.Single().AccountPassword = "1234";
        AccountContext.Accounts.Single().IsLogin = true;
        Assert.True(_yuanta.RegisterOrderNotification().Item1);
        Assert.True(_yuanta.GetStockList(YuantaService.MARKET_TYPE_INTERNAL));

        var phoneOnline = new TaskCompletionSource<bool>();
        // The event hands over a bool, which becomes the result awaited below.
        _bridge.MobileConnected += phoneOnline.SetResult;
        // Order operations run on the WPF dispatcher, which the test host lacks: orders take the handler's direct path.
        await _bridge.InitializeAsync(_yuanta, null, ClientId, null, null, null, null, new WatchlistOperations());
        Assert.True(_bridge.IsConnected);

        _phone = new HubConnectionBuilder().WithUrl(server.Url + "/hubs/relay").Build();
        // Handlers are registered before StartAsync, so messages that arrive right after
        // connecting are not lost.
        foreach (var method in new[] { "ReceiveEvent", "ReceiveSearchResult", "ReceivePriceTick" })
            _phone.On<JsonElement>(method, body => { lock (_received) _received.Add((method, body)); });
        await _phone.StartAsync();
        // Joining with the client id is what raises MobileConnected on the bridge. The wait below
        // gives it five seconds.
        await _phone.InvokeAsync("JoinMobile", ClientId);
        Assert.True(await phoneOnline.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    public async Task DisposeAsync()
    {
        await _phone.DisposeAsync();
        await _bridge.DisconnectAsync();
        _yuanta.Shutdown();
    }

    /// <summary>
    /// Polls every 20 ms up to 250 times, about five seconds. Each pass scans everything received
    /// so far, including earlier tests' traffic, so the match predicate must be specific. The first
    /// match in arrival order wins; on timeout the exception names the method.
    /// </summary>
    async Task<JsonElement> Received(string method, Func<JsonElement, bool> match)
    {
        for (int i = 0; i < 250; i++)
        {
            lock (_received)
                foreach (var (m, body) in _received)
                    if (m == method && match(body)) return body;
            await Task.Delay(20);
        }
        throw new TimeoutException(method);
    }

    /// <summary>
    /// The event type arrives as the enum's integer value.
    /// </summary>
    static bool IsEvent(JsonElement e, EventType type) => e.GetProperty("type").GetInt32() == (int)type;

    /// <summary>Sends a command as the phone does and returns the desktop's CommandResult payload.</summary>
    async Task<(bool success, string message)> Command(CommandType type, object data)
    {
        // A new GUID per command keeps older CommandResult events from matching this one.
        var id = Guid.NewGuid().ToString();
        await _phone.InvokeAsync("SendCommand", ClientId, new { commandId = id, type, data });
        var p = (await Received("ReceiveEvent", e => IsEvent(e, EventType.CommandResult)
            && e.GetProperty("payload").GetProperty("commandId").GetString() == id)).GetProperty("payload");
        return (p.GetProperty("success").GetBoolean(), p.GetProperty("message").GetString()!);
    }

    [Fact]
    public async Task A_stock_search_sends_the_matches_to_the_phone()
    {
        var (ok, msg) = await Command(CommandType.SearchStock, new { query = "삼성" });
        Assert.True(ok, msg);
        var results = (await Received("ReceiveSearchResult", _ => true)).GetProperty("results");
        // The message reports the count in a fixed Korean phrase, which must equal the length of
        // the results array.
        Assert.Equal($"검색 결과 {results.GetArrayLength()}건", msg);
        Assert.Contains(results.EnumerateArray(), r =>
            r.GetProperty("code").GetString() == "005930" && r.GetProperty("market").GetString() == "KOSPI");
    }

    [Fact]
    public async Task A_manual_buy_from_the_phone_fills()
    {
        // The holdings request refreshes the balance on the WPF Dispatcher, which tests lack.
        var filled = new TaskCompletionSource();
        // TrySetResult is used because more than one fill notice can arrive for the same order.
        _yuanta.OrderNotified += n => { if (n.IsFill && n.StockCode == "005930") filled.TrySetResult(); };

        // A market buy sends a price of 0 and a quantity of 10.
        Assert.True((await Command(CommandType.ManualBuy, new { stockCode = "005930", isMarket = true, price = 0, quantity = 10 })).success);
        await filled.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task A_desktop_fill_reaches_the_phone()
    {
        // The order is placed directly on the desktop, and the bridge must forward its fill to the
        // phone as an OrderFill event.
        Assert.True(_yuanta.BuyStock("005930", true, 0, 2).Item1);
        var p = (await Received("ReceiveEvent", e => IsEvent(e, EventType.OrderFill))).GetProperty("payload");
        Assert.Equal(("005930", "삼성전자", true, 2L), (p.GetProperty("stockCode").GetString(), p.GetProperty("stockName").GetString(),
            p.GetProperty("isBuy").GetBoolean(), p.GetProperty("quantity").GetInt64()));
        Assert.True(p.GetProperty("price").GetDouble() > 0);
    }

    [Fact]
    public async Task A_market_buy_with_an_empty_price_field_is_sent_as_a_market_order()
    {
        // The price is sent as an empty string instead of a number, and the command must still
        // succeed.
        var (ok, msg) = await Command(CommandType.ManualBuy, new { stockCode = "005930", isMarket = true, price = "", quantity = 1 });
        Assert.True(ok, msg);
    }

    [Fact]
    public async Task A_quantity_only_correction_keeps_the_limit_price()
    {
        var notices = new List<OrderNotification>();
        // Every notification is collected. The test treats ModCan 1 as the new order's notice and
        // ModCan 2 as the correction's.
        _yuanta.OrderNotified += n => { lock (notices) notices.Add(n); };
        // This is a limit buy at 1,000 for a quantity of 2.
        Assert.True(_yuanta.BuyStock("005930", false, 1_000, 2).Item1);
        async Task<OrderNotification> Notice(int modCan)
        {
            for (int i = 0; i < 250; i++)
            {
                lock (notices) if (notices.FirstOrDefault(n => n.ModCan == modCan) is { } n) return n;
                await Task.Delay(20);
            }
            throw new TimeoutException();
        }
        var orderNo = (await Notice(1)).OrderNo.ToString();
        // 데스크톱 미체결 목록에 원주문이 있다
        AccountContext.NoChegyolBalance.Add(new() { orderNo = orderNo, code = "005930", bidask = 2, orderPrice = 1_000, orderCount = 2, micheCount = 2 });

        // The correction sends only a new quantity. The 1,000 on the correction's notice must come
        // from the original limit price in the unfilled-order entry.
        var (ok, msg) = await Command(CommandType.CorrectOrder, new { stockCode = "005930", orderNo, newQty = 1 });
        Assert.True(ok, msg);
        Assert.Equal(1_000, (await Notice(2)).OrderPrice);
    }

    [Fact]
    public async Task A_price_subscription_streams_ticks_to_the_phone()
    {
        // Both the success flag and the exact message text are compared.
        Assert.Equal((true, "005930 시세 구독"), await Command(CommandType.SubscribePrice, new { stockCode = "005930" }));
        var tick = await Received("ReceivePriceTick", _ => true);
        Assert.Equal("005930", tick.GetProperty("stockCode").GetString());
        Assert.True(tick.GetProperty("price").GetDecimal() > 0);
    }

    [Fact]
    public async Task A_new_strategy_alert_reaches_the_phone_with_its_text()
    {
        // The tuple payload reaches the phone with fields named item1 to item3; only the code and
        // the text are checked.
        await _bridge.SendMobileEventAsync(EventType.StrategyNew, EventPriority.Normal, ("005930", "삼성전자", "신규 전략 수신: 단기 매수"));
        var payload = (await Received("ReceiveEvent", e => IsEvent(e, EventType.StrategyNew))).GetProperty("payload");
        Assert.Equal(("005930", "신규 전략 수신: 단기 매수"), (payload.GetProperty("item1").GetString(), payload.GetProperty("item3").GetString()));
    }
}
