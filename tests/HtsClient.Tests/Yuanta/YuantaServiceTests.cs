/*
 * Runs YuantaService through login, account and password checks, stock master loading, orders and
 * their notifications, balances, unfilled orders, real-time prices, order book and chart data. It
 * also covers OrderOperations and LoadingViewModel, which sit on top of it. Each test gets a new
 * service whose OrderNotified events are queued into _notices. The constructor clears the static
 * account and stock lists, and Dispose shuts the service down. Most tests first call LogIn, and
 * replies arrive asynchronously, so tests poll with Until or await an event with Raised.
 */
using System.Collections.Concurrent;
using HtsClient.Globals;
using HtsClient.Models;
using HtsClient.Models.Chart;
using HtsClient.Models.Order;
using HtsClient.Operations;
using HtsClient.Services;
using HtsClient.ViewModels;
using HtsClient.ViewModels.Hoga;
using RenlaTix.Shared.Contracts;

namespace HtsClient.Tests.Yuanta;

/// <summary>YuantaService against the YuantaCOMLib stand-in (real server account 27012345601, password 1234).</summary>
public class YuantaServiceTests : IDisposable
{
    readonly YuantaService _yuanta = new();
    readonly ConcurrentQueue<OrderNotification> _notices = new();
    /// <summary>
    /// Assumes exactly one account was loaded; Single throws otherwise.
    /// </summary>
    AccountInfo Account => AccountContext.Accounts.Single();

    public YuantaServiceTests()
    {
        // These contexts are static, so clearing them keeps items from earlier tests out of the
        // Single and Contains checks.
        AccountContext.Accounts.Clear();
        StockContext.StockItems.Clear();
        _yuanta.OrderNotified += _notices.Enqueue;
    }

    public void Dispose() => _yuanta.Shutdown();

    /// <summary>
    /// The order matters: login, load accounts, set the password and IsLogin on the loaded account,
    /// and only then register for order notifications.
    /// </summary>
    async Task LogIn()
    {
        Assert.True((await _yuanta.Login(false, false, "user", "pw", "")).Item1);
        await _yuanta.LoadAccountList();
        Account.AccountPassword = "1234";
        Account.IsLogin = true;
        Assert.True(_yuanta.RegisterOrderNotification().Item1);
    }

    static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms for up to 150 rounds, about three seconds, then asserts so a timeout
        // fails with the condition still false.
        for (int i = 0; i < 150 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>
    /// The lambda attaches a one-shot completion to the event. TrySetResult tolerates repeat
    /// firings, and WaitAsync fails after three seconds. Call it before the request that raises the
    /// event.
    /// </summary>
    static Task Raised(Action<Action> subscribe)
    {
        var tcs = new TaskCompletionSource();
        subscribe(() => tcs.TrySetResult());
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(3));
    }

    [Fact]
    public async Task Login_lists_the_servers_account_and_checks_its_password()
    {
        Assert.True((await _yuanta.Login(true, false, "user", "pw", "cert")).Item1);
        await _yuanta.LoadAccountList();
        Assert.Equal("27012345601", Account.AccountNumber);

        Account.AccountPassword = "0000";
        var (ok, msg) = _yuanta.ValidateAccountPassword(Account);
        Assert.False(ok);
        Assert.Contains("비밀번호", msg);
        Account.AccountPassword = "1234";
        Assert.True(_yuanta.ValidateAccountPassword(Account).Item1);

        // A second service with the other login flag set loads a different account number into the
        // same static list, and Account reads that list.
        var mock = new YuantaService();
        Assert.True((await mock.Login(false, true, "user", "pw", "")).Item1);
        await mock.LoadAccountList();
        Assert.Equal("50012345601", Account.AccountNumber);
        mock.Shutdown();
    }

    [Fact]
    public async Task Stock_lists_fill_the_master_once_per_market()
    {
        await LogIn();
        Assert.True(_yuanta.GetStockList(YuantaService.MARKET_TYPE_INTERNAL));
        Assert.True(_yuanta.GetStockList(YuantaService.MARKET_TYPE_GLOBAL_STOCK));
        // The domestic list is requested a second time to show that reloading a market adds no
        // duplicates: 005930 appears exactly once.
        Assert.True(_yuanta.GetStockList(YuantaService.MARKET_TYPE_INTERNAL));

        var items = StockContext.StockItems;
        Assert.Single(items, s => s.Code == "005930");
        Assert.Contains(items, s => s.Code == "005930" && s.Name == "삼성전자" && s.JangType == 1 && !s.IsOverseas);
        Assert.Contains(items, s => s.Code == "247540" && s.IsKosdaq);
        Assert.Contains(items, s => s.Code == "069500" && s.IsKoreaEtf);
        Assert.Contains(items, s => s.Code == "AAPL" && s.IsOverseas && s.JangType == 88);
    }

    [Fact]
    public async Task A_market_buy_fills_is_notified_and_shows_in_the_balance()
    {
        await LogIn();
        Assert.True(_yuanta.BuyStock("005930", true, 0, 10).Item1);
        await Until(() => _notices.Any(n => n.IsFill));

        // The first notice is the acknowledgement, and the fill follows under the same order
        // number. The fill's quantity and cumulative quantity both equal the ordered 10.
        var ack = _notices.First();
        var fill = _notices.Single(n => n.IsFill);
        Assert.True(ack is { IsFill: false, ModCan: 1, IsBuy: true, StockCode: "005930", OrderQty: 10 });
        Assert.Equal(ack.OrderNo, fill.OrderNo);
        Assert.Equal((10, 10, "27012345601"), (fill.CheQty, fill.CheSumQty, fill.AccountNo));

        // Raised is set up before the load, so the event cannot fire before the test starts
        // waiting.
        var loaded = Raised(h => _yuanta.AccountBalanceLoaded += h);
        Assert.True(_yuanta.LoadAccountBalance(Account, -1).Item1);
        await loaded;
        var balance = AccountContext.MyAccountBalance;
        var holding = balance.MyBalances.Single(b => b.code == "005930");
        Assert.Equal((10, fill.ChePrice, "삼성전자"), (holding.hasCount, holding.avgPrice, holding.codename));
        // The deposit starts at 10,000,000 and drops by fill price × 10; a fill at 70,000 would
        // leave 9,300,000. The total valuation is the close times the 10 shares held.
        Assert.Equal(10_000_000 - fill.ChePrice * 10, balance.dpo);
        Assert.Equal(holding.close * 10, balance.총평가금액);
    }

    [Fact]
    public async Task The_overseas_balance_event_sees_the_new_dollar_cash()
    {
        await LogIn();
        Assert.True(_yuanta.BuyStock("AAPL", true, 0, 5).Item1);
        await Until(() => _notices.Any(n => n.IsFill));

        double seen = -1;
        // The handler records the USD cash at the moment OverseasBalanceLoaded fires. The later
        // equality holds only if the cash was already updated by then.
        _yuanta.OverseasBalanceLoaded += () => seen = AccountContext.MyAccountBalance.UsdCashBalance;
        var loaded = Raised(h => _yuanta.OverseasCashLoaded += h);
        Assert.True(_yuanta.LoadOverseasBalance(Account, -1).Item1);
        await loaded;
        Assert.Equal(AccountContext.MyAccountBalance.UsdCashBalance, seen);
        // Buying five shares spends dollars, so cash ends below the starting 10,000.
        Assert.True(seen < 10_000);
    }

    [Fact]
    public async Task A_limit_order_below_the_price_stays_unfilled_until_cancelled()
    {
        await LogIn();
        Assert.True(_yuanta.BuyStock("005930", false, 50_000, 3).Item1);
        await Until(() => !_notices.IsEmpty);
        // A limit well below the price does not fill, so only the acknowledgement is queued and
        // Single holds.
        var orderNo = _notices.Single().OrderNo.ToString();

        var loaded = Raised(h => _yuanta.NoChegyolLoaded += h);
        _yuanta.LoadAccountNotChegyol(Account, -1);
        await loaded;
        var row = AccountContext.NoChegyolBalance.Single(r => r.code == "005930");
        // The unfilled row mirrors the order: the same number, price 50,000 and all 3 shares still
        // open.
        Assert.Equal((orderNo, 2, 50_000d, 3L), (row.orderNo, row.bidask, row.orderPrice, row.micheCount));

        Assert.True(_yuanta.CancelOrder("005930", orderNo, 0, 3).Item1);
        await Until(() => _notices.Any(n => n.IsCancel));
        var cancel = _notices.Single(n => n.IsCancel);
        // The cancel notice points back to the original order and covers all 3 shares.
        Assert.Equal((orderNo, 3L), (cancel.OrigOrderNo.ToString(), cancel.CorQty));
        Assert.DoesNotContain(_notices, n => n.IsFill);

        loaded = Raised(h => _yuanta.NoChegyolLoaded += h);
        _yuanta.LoadAccountNotChegyol(Account, -1);
        await loaded;
        // Once cancelled, the order is gone from the reloaded unfilled list.
        Assert.DoesNotContain(AccountContext.NoChegyolBalance, r => r.code == "005930");
    }

    [Fact]
    public async Task Orders_the_broker_refuses_return_its_message()
    {
        await LogIn();
        // Each refusal comes back as false with the broker's message text as the second item.
        Assert.Equal((false, "매도가능수량이 부족합니다."), _yuanta.SellStock("005930", true, 0, 1));
        Assert.Equal((false, "주문가능금액이 부족합니다."), _yuanta.BuyStock("000660", false, 182_000, 1_000));
        Assert.Equal((false, "원주문이 없거나 이미 처리되었습니다."), _yuanta.CancelOrder("005930", "999", 0, 1));
        Account.AccountPassword = "0000";
        // A wrong account password also makes the order fail.
        Assert.False(_yuanta.BuyStock("005930", true, 0, 1).Item1);
    }

    class Listener
    {
        public int Count;
        /// <summary>
        /// Counts only ticks for this code with a positive close. The count is incremented
        /// atomically because ticks arrive through callbacks rather than on the test's own flow.
        /// </summary>
        public void OnTick(string code, StockPriceTickItem tick) { if (code == "AAPL" && tick.Close > 0) Interlocked.Increment(ref Count); }
    }

    [Fact]
    public async Task Real_time_prices_reach_every_callback_until_each_is_unregistered()
    {
        await LogIn();
        var a = new Listener();
        var b = new Listener();
        Assert.True((await _yuanta.RequestRealTimePrice("AAPL", a.OnTick)).success);
        // a is registered twice, yet one unregister later is enough to stop it.
        await _yuanta.RequestRealTimePrice("AAPL", a.OnTick);
        await _yuanta.RequestRealTimePrice("AAPL", b.OnTick);
        await Until(() => a.Count > 1 && b.Count > 1);

        _yuanta.UnRegisterRealTimePrice("AAPL", a.OnTick);
        // The pause lets ticks already under way land before a's count is taken.
        await Task.Delay(300);
        int aCount = a.Count, bCount = b.Count;
        await Until(() => b.Count > bCount + 1);
        Assert.Equal(aCount, a.Count);

        _yuanta.UnRegisterRealTimePrice("AAPL", b.OnTick);
        await Task.Delay(300);
        bCount = b.Count;
        await Task.Delay(500);
        // After both callbacks are removed, no tick reaches b in half a second.
        Assert.Equal(bCount, b.Count);
    }

    [Fact]
    public async Task Order_book_and_chart_data_arrive_in_the_shapes_the_screen_takes()
    {
        await LogIn();
        var hoga = new HogaViewModel();
        StockPriceTickItem? quote = null;
        Assert.True((await _yuanta.RequestStockPrice("005930", 1, (_, t) => quote = t)).success);
        Assert.True((await _yuanta.RequestHoga("005930", 1, (_, data) => hoga.UpdateFullHoga(data))).success);
        Assert.Equal(71_000, quote!.PreviousClose);
        // The full order book gives ten rows a side.
        Assert.Equal((10, 10), (hoga.AskRows.Count, hoga.BidRows.Count));
        // highest price on top: the best ask ends the asks, the best bid starts the bids
        Assert.True(hoga.AskRows[0].Price > hoga.AskRows[9].Price && hoga.AskRows[9].Price > hoga.BidRows[0].Price);
        Assert.True(hoga.BidRows[0].Price > hoga.BidRows[9].Price);
        Assert.NotEmpty(hoga.Trades);

        int partials = 0;
        await _yuanta.RequestRealTimeHoga("005930", (_, data) => { hoga.UpdatePartialHoga(data); partials++; });
        await Until(() => partials > 0);
        _yuanta.UnRegisterRealTimeHoga("005930");
        // After the partial updates, the best ask still sits above the best bid.
        Assert.True(hoga.AskRows[9].Price > hoga.BidRows[0].Price);

        var stock = new StockItem { Code = "005930", Name = "삼성전자", JangType = 1 };
        // Each frame yields 200 bars whose last two are exactly one step apart, 5 minutes or one
        // day. Every bar's low and high bound its open and close.
        foreach (var (frame, step) in new[] { ("5", TimeSpan.FromMinutes(5)), ("D", TimeSpan.FromDays(1)) })
        {
            List<StockPriceTickItem>? bars = null;
            Assert.True((await _yuanta.RequestChartData(stock, frame, (_, b) => bars = b)).success);
            Assert.Equal(200, bars!.Count);
            Assert.Equal(step, bars[^1].DateTime - bars[^2].DateTime);
            Assert.All(bars, b => Assert.True(b.Low <= Math.Min(b.Open, b.Close) && b.High >= Math.Max(b.Open, b.Close)));
        }
        // An unknown frame code fails instead of returning bars.
        Assert.False((await _yuanta.RequestChartData(stock, "X", (_, _) => { })).success);
    }

    [Fact]
    public void Order_operations_refuse_incomplete_requests_before_calling_the_broker()
    {
        // Each incomplete request is refused with its own message before the service is called.
        var ops = new OrderOperations(() => _yuanta);
        Assert.Equal("stockCode required", ops.ManualBuy(new ManualOrderRequest { Quantity = 1 }).Message);
        Assert.Equal("quantity required", ops.ManualSell(new ManualOrderRequest { StockCode = "005930" }).Message);
        Assert.Equal("stockCode and orderNo required", ops.CancelOrder(new CancelOrderRequest { StockCode = "005930" }).Message);
        Assert.Equal("새 가격 또는 수량을 입력해주세요",
            ops.CorrectOrder(new CorrectOrderRequest { StockCode = "005930", OrderNo = "1" }).Message);
        // A factory that returns null yields a failure message, not an exception.
        var detached = new OrderOperations(() => null!);
        var res = detached.ManualBuy(new ManualOrderRequest { StockCode = "005930", Quantity = 1 });
        Assert.Equal((false, "Yuanta API 미초기화"), (res.Success, res.Message));
    }

    [Fact]
    public async Task Loading_runs_its_steps_through_the_service()
    {
        await LogIn();
        var vm = new LoadingViewModel(_yuanta);
        bool completed = false;
        vm.DataLoadingCompleted += (_, _) => completed = true;
        await vm.RunLoadingAsync();

        Assert.True(completed);
        Assert.Equal(100, vm.Progress);
        Assert.Contains(StockContext.StockItems, s => s.Code == "005930");
        Assert.Contains(StockContext.StockItems, s => s.Code == "AAPL");
        // No order is placed in this test, so the three cash figures show the account's starting
        // amounts.
        Assert.Equal((10_000_000d, 10_000_000d, 10_000d), (AccountContext.MyAccountBalance.dpo, AccountContext.MyAccountBalance.OrderableCash, AccountContext.MyAccountBalance.UsdCashBalance));
    }
}
