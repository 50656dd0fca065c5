/*
 * Checks the client's static contexts and helpers without a server: portfolio money arithmetic,
 * strategy views, creation-time text, watchlist capacity and persistence, price-unit rounding,
 * market hours, stock search, and settings and strategy storage. The contexts are static and
 * shared between tests. Tests therefore call StrategyContext.Initialize or clear the lists they
 * use both before and after their work. Storage tests save through StrategyStorageService, load
 * back, and check that loading also refills the StrategyContext views.
 */
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Models.Strategy;
using HtsClient.Services;
using HtsClient.ViewModels;
using RenlaTix.Shared.Enums;

namespace HtsClient.Tests.Foundation;

public class FoundationTests
{
    /// <summary>
    /// StrategyId and StockCode are both set to the code, so an execution is found by either
    /// lookup. It starts in the Buying step, which counts as running.
    /// </summary>
    static StrategyExecution Running(string code, MarketType market) =>
        new() { StrategyId = code, StockCode = code, Market = market, Step = StrategyStep.Buying };

    [Fact]
    public void Portfolio_money_is_computed_per_market_from_balance_and_running_executions()
    {
        StrategyContext.Initialize();
        // The domestic deposit is 1,000,000 and the USD cash balance is 10,000.
        AccountContext.MyAccountBalance.d2_dpo = 1_000_000;
        AccountContext.MyAccountBalance.UsdCashBalance = 10_000;
        PortfolioContext.LoadFromSettings(new PortfolioSettings());
        var krw = Running("005930", MarketType.Domestic);
        krw.AllocatedMoneyKrw = 300_000; krw.UsedMoneyKrw = 100_000;
        var usd = Running("AAPL", MarketType.Overseas);
        usd.AllocatedMoneyUsd = 2_000;
        var ended = Running("000660", MarketType.Domestic);
        // The End step must exclude this execution from every figure, so its 999,999 never shows
        // up in the sums below.
        ended.AllocatedMoneyKrw = 999_999; ended.Step = StrategyStep.End;
        foreach (var e in new[] { krw, usd, ended }) StrategyContext.ActiveExecutions.Add(e);

        // Pending money is allocated minus used over running executions: 300,000 − 100,000 =
        // 200,000 domestic, and 2,000 − 0 overseas.
        Assert.Equal(200_000, PortfolioContext.PendingMoney);
        Assert.Equal(2_000, PortfolioContext.UsdPendingMoney);
        Assert.Equal(1, PortfolioContext.DomesticUsedPortCount);
        // The 800,000 base is 1,000,000 − 200,000 pending, and 8,000 is 10,000 − 2,000.
        Assert.Equal(160_000, PortfolioContext.DomesticPerStockAmount);   // 800,000 × 0.8 ÷ 4
        Assert.Equal(1_600, PortfolioContext.OverseasPerStockAmount);     // 8,000 × 0.8 ÷ 4

        // A manual amount replaces the computed per-stock amount outright.
        PortfolioContext.DomesticIsManualAmount = true;
        PortfolioContext.DomesticManualAmount = 50_000;
        Assert.Equal(50_000, PortfolioContext.DomesticPerStockAmount);
        PortfolioContext.OverseasPortMaxCount = 1;
        // With the overseas maximum set to 1 and one overseas execution running, the expected
        // per-stock amount is 0.
        Assert.Equal(0, PortfolioContext.OverseasPerStockAmount);
        StrategyContext.Initialize();
    }

    [Fact]
    public void Strategy_queries_split_by_kind_and_subscription()
    {
        StrategyContext.Initialize();
        var published = new StrategyItem { StrategyId = "p", StockCode = "A", StrategyItemKind = StrategyKind.System, Status = StrategyStatus.Published };
        var subscribed = new StrategyItem { StrategyId = "s", StockCode = "B", StrategyItemKind = StrategyKind.System, Status = StrategyStatus.AlertFired };
        var expired = new StrategyItem { StrategyId = "x", StockCode = "C", StrategyItemKind = StrategyKind.System, Status = StrategyStatus.Expired };
        var self = new StrategyItem { StrategyId = "m", StockCode = "D", StrategyItemKind = StrategyKind.Self };
        foreach (var s in new[] { published, subscribed, expired, self }) StrategyContext.AllStrategies.Add(s);
        StrategyContext.ActiveExecutions.Add(Running("D", MarketType.Domestic));

        // Only the AlertFired item counts as subscribed. The system list keeps all three system
        // items in insertion order whatever their status.
        Assert.Equal([subscribed], StrategyContext.SubscribedStrategies);
        Assert.Equal([published, subscribed, expired], StrategyContext.SystemStrategies);
        Assert.Equal([self], StrategyContext.SelfStrategies);
        // IsRunning is keyed by the stock code of active executions.
        Assert.True(StrategyContext.IsRunning("D"));
        Assert.False(StrategyContext.IsRunning("A"));
        Assert.Same(StrategyContext.GetExecution("D"), StrategyContext.GetExecutionById("D"));
        StrategyContext.Initialize();
    }

    [Fact]
    public void A_new_strategy_shows_its_creation_time_in_korean_time()
    {
        var item = new StrategyItem();
        Assert.Equal(DateTimeKind.Utc, item.CreatedAt.Kind);   // the texts add nine hours to UTC
        // The text must parse in this exact format and lie no more than a minute behind the
        // current UTC time plus nine hours.
        var shown = DateTime.ParseExact(item.CreatedAtText, "yyyy-MM-dd HH:mm:ss", null);
        Assert.InRange(DateTime.UtcNow.AddHours(9) - shown, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void Watchlist_holds_ten_distinct_codes_and_survives_a_save()
    {
        // The watchlist is emptied first because it is static and may hold entries from other
        // tests.
        foreach (var c in WatchlistContext.Codes.ToList()) WatchlistContext.Remove(c.Code);
        // Codes 000000 to 000009 fill all ten slots, so an eleventh code is refused.
        for (int i = 0; i < 10; i++) Assert.True(WatchlistContext.Add($"00000{i}"));
        Assert.False(WatchlistContext.Add("999999"));
        WatchlistContext.Remove("000003");
        // A duplicate is refused even with a free slot. 999999 then takes the slot freed by
        // removing 000003.
        Assert.False(WatchlistContext.Add("000001"));
        Assert.True(WatchlistContext.Add("999999"));

        StrategyStorageService.SaveWatchlist(WatchlistContext.Codes);
        // The save and load round trip must keep the codes in the same order.
        Assert.Equal(WatchlistContext.Codes.Select(c => c.Code), StrategyStorageService.LoadWatchlist().Select(c => c.Code));
        foreach (var c in WatchlistContext.Codes.ToList()) WatchlistContext.Remove(c.Code);
    }

    /// <summary>
    /// Each expected value is the nearest multiple of the price unit: 5 for 4,997, 100 for 52,340,
    /// 1,000 for 612,345, and 0.01 for the US price 12.3456.
    /// </summary>
    [Theory]
    [InlineData(4_997, false, 4_995)]
    [InlineData(52_340, false, 52_300)]
    [InlineData(612_345, false, 612_000)]
    [InlineData(12.3456, true, 12.35)]
    public void Prices_round_to_the_market_price_unit(double price, bool isUsa, double expected) =>
        Assert.Equal(expected, MarketHelper.RoundToHogaUnit(price, isUsa));

    [Fact]
    public void Market_hours_follow_each_market_and_route()
    {
        // 2026-12-14 is a Monday. Korea is UTC+9; New York is UTC-5 in December.
        var kst1000 = new DateTime(2026, 12, 14, 1, 0, 0, DateTimeKind.Utc);
        // 07:00 UTC is 16:00 in Korea, which the asserts treat as closed on KRX but open on NXT.
        // 15:00 UTC is 10:00 in New York.
        var kst1600 = new DateTime(2026, 12, 14, 7, 0, 0, DateTimeKind.Utc);
        var ny1000 = new DateTime(2026, 12, 14, 15, 0, 0, DateTimeKind.Utc);
        Assert.False(MarketHelper.IsMarketClosed(false, MarketRoute.KRX, kst1000));
        Assert.True(MarketHelper.IsMarketClosed(false, MarketRoute.KRX, kst1600));
        Assert.False(MarketHelper.IsMarketClosed(false, MarketRoute.NXT, kst1600));
        // For overseas checks the route does not matter; New York time decides.
        Assert.False(MarketHelper.IsMarketClosed(true, MarketRoute.KRX, ny1000));
        // 01:00 UTC on the Monday is 20:00 Sunday in New York, so the overseas market is closed.
        Assert.True(MarketHelper.IsMarketClosed(true, MarketRoute.KRX, kst1000));
        Assert.True(MarketHelper.IsMarketClosed(false, MarketRoute.NXT, kst1000.AddDays(-2)));  // Saturday
        // 02:00 UTC on the Monday is still Sunday evening in New York, so the overseas market day
        // is the day before.
        Assert.Equal(new DateTime(2026, 12, 13), MarketHelper.GetMarketToday(true, new DateTime(2026, 12, 14, 2, 0, 0, DateTimeKind.Utc)));
    }

    [Fact]
    public void Stock_search_finds_by_code_name_and_initial_consonants()
    {
        // The stock list is static and is replaced here with four known items, then cleared at the
        // end.
        StockContext.StockItems.Clear();
        StockContext.StockItems.AddRange([
            new StockItem { Code = "005930", Name = "삼성전자", JangType = 1 },
            new StockItem { Code = "000660", Name = "SK하이닉스", JangType = 1 },
            new StockItem { Code = "005935", Name = "삼성전자우", JangType = 1 },
            new StockItem { Code = "AAPL", Name = "Apple", JangType = 88, IsOverseas = true },
        ]);

        // A full code finds only that item, not its neighbour that shares the first five digits.
        var vm = new StockSearchViewModel { SearchText = "005935" };
        Assert.Equal(["005935"], vm.FilteredItems.Select(i => i.Code));
        vm.SearchText = "하이닉스";
        Assert.Equal(["000660"], vm.FilteredItems.Select(i => i.Code));
        // Initial consonants match both names that start with those initials, returned in list
        // order.
        vm.SearchText = "ㅅㅅㅈ";
        Assert.Equal(["005930", "005935"], vm.FilteredItems.Select(i => i.Code));
        // The USA region limits results to overseas items, and lower-case "aa" still matches the
        // upper-case code.
        Assert.Equal(["AAPL"], new StockSearchViewModel(MarketRegion.USA) { SearchText = "aa" }.FilteredItems.Select(i => i.Code));
        StockContext.StockItems.Clear();
    }

    [Fact]
    public void Saved_settings_and_self_strategies_load_back()
    {
        // Load runs first so Data exists; Save and a second Load then round-trip both fields
        // through storage.
        SaveContext.Load();
        SaveContext.Data.RememberId = true;
        SaveContext.Data.SavedUserId = "trader";
        SaveContext.Save();
        SaveContext.Load();
        Assert.True(SaveContext.Data.RememberId);
        Assert.Equal("trader", SaveContext.Data.SavedUserId);

        StrategyContext.Initialize();
        var sell = new StrategyItem { StrategyId = "k1", StockCode = "005930", StrategyItemKind = StrategyKind.Self, BidAsk = StrategyBidAsk.NewBid };
        sell.SellUpSlots.Add(new PriceSlot { Index = 1, Price = 80_000 });
        // The first item sets no Market and the test expects it in the domestic list; this one is
        // placed in the overseas list.
        var usa = new StrategyItem { StrategyId = "u1", StockCode = "AAPL", StrategyItemKind = StrategyKind.Self, Market = MarketType.Overseas };
        StrategyStorageService.SaveSelfStrategies([sell, usa]);

        // Loading both returns the items and refills the domestic and overseas views in
        // StrategyContext.
        var loaded = StrategyStorageService.LoadSelfStrategies();
        var k1 = Assert.Single(StrategyContext.DomesticSelfStrategies);
        Assert.Equal(StrategyBidAsk.NewBid, k1.BidAsk);
        Assert.Equal(80_000, Assert.Single(k1.SellUpSlots).Price);
        Assert.Equal("u1", Assert.Single(StrategyContext.OverseasSelfStrategies).StrategyId);
        Assert.Equal(2, loaded.Count);
        StrategyContext.Initialize();
    }

    [Fact]
    public void Loading_stored_self_strategies_and_executions_again_lists_each_once()
    {
        StrategyContext.Initialize();
        StrategyStorageService.SaveSelfStrategies([new StrategyItem { StrategyId = "k1", StockCode = "005930", StrategyItemKind = StrategyKind.Self }]);
        StrategyStorageService.SaveExecutions([Running("005930", MarketType.Domestic), Running("AAPL", MarketType.Overseas)]);

        // A second load must replace the views rather than append, so each item appears once.
        StrategyStorageService.LoadSelfStrategies();
        Assert.Single(StrategyStorageService.LoadSelfStrategies());
        Assert.Single(StrategyContext.DomesticSelfStrategies);
        StrategyStorageService.LoadExecutions();
        Assert.Equal(2, StrategyStorageService.LoadExecutions().Count);
        Assert.Single(StrategyContext.OverseasExecutions);
        // The stored files are emptied so later tests do not load these items.
        StrategyStorageService.SaveSelfStrategies([]);
        StrategyStorageService.SaveExecutions([]);
        StrategyContext.Initialize();
    }
}
