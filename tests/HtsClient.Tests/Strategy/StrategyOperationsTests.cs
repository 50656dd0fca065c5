/*
 * Checks the StrategyOperations paths that never need the engine; the engine factory throws if any
 * call reaches it. Subscribing copies a broadcast strategy into the subscribed list. Three version
 * numbers then decide whether an update is pending: accepted, latest seen and server. Self
 * strategies are written to storage and read back through StrategyStorageService. Each test starts
 * from StrategyContext.Initialize because the contexts are static.
 */
using HtsClient.Globals;
using HtsClient.Models.Strategy;
using HtsClient.Operations;
using HtsClient.Services;
using RenlaTix.Shared.Contracts;
using RenlaTix.Shared.Enums;

namespace HtsClient.Tests.Strategy;

/// <summary>The operations that touch no engine: the engine's DispatcherTimers need WPF, which tests lack.</summary>
public class StrategyOperationsTests
{
    /// <summary>
    /// A test that passes shows the operation never asked for the engine, since asking would throw
    /// here.
    /// </summary>
    readonly StrategyOperations _ops = new(() => throw new InvalidOperationException("no engine in tests"));

    [Fact]
    public async Task Subscribing_copies_the_broadcast_and_a_pending_version_is_applied_or_rejected()
    {
        StrategyContext.Initialize();
        var broadcast = new StrategyItem { StrategyId = "b1", StockCode = "005930", StockName = "삼성전자", StrategyItemKind = StrategyKind.System, Status = StrategyStatus.Published, Version = 1 };
        // AlertFiredAt is set on the broadcast so the test can show the subscribed copy starts
        // with it cleared.
        broadcast.BuySlots.Add(new PriceSlot { Index = 1, Price = 70_000, AlertFiredAt = DateTime.Now });
        StrategyContext.BroadcastStrategies.Add(broadcast);

        Assert.True((await _ops.SubscribeSystemStrategyAsync("b1")).Success);
        var copy = Assert.Single(StrategyContext.SubscribedStrategies);
        Assert.NotSame(broadcast, copy);
        Assert.Equal(1, copy.AcceptedVersion);
        Assert.Null(copy.BuySlots[0].AlertFiredAt);
        Assert.Equal(StrategyStatus.Published, broadcast.Status);

        copy.ServerVersion = 2;
        copy.HasPendingUpdate = true;
        // Rejecting keeps accepted version 1 but records 2 as seen. A later apply then finds
        // nothing newer than what was seen and fails.
        Assert.True(_ops.RejectPendingUpdate("005930").Success);
        Assert.Equal((1, 2), (copy.AcceptedVersion, copy.LatestSeenVersion));
        Assert.False((await _ops.ApplyPendingUpdateAsync("005930")).Success);   // already seen, nothing pending

        copy.ServerVersion = 3;
        // Server version 3 is newer than seen version 2, so apply succeeds and moves version,
        // accepted and seen all to 3.
        Assert.True((await _ops.ApplyPendingUpdateAsync("005930")).Success);
        Assert.Equal((3, 3, 3), (copy.Version, copy.AcceptedVersion, copy.LatestSeenVersion));

        // The broadcast is marked Subscribed by hand to show that unsubscribing sets it back to
        // Published.
        broadcast.Status = StrategyStatus.Subscribed;
        Assert.True(_ops.UnsubscribeSystemStrategy("b1").Success);
        Assert.Empty(StrategyContext.AllStrategies);
        Assert.Equal(StrategyStatus.Published, broadcast.Status);
        // The copy is already gone, so a second unsubscribe fails.
        Assert.False(_ops.UnsubscribeSystemStrategy("b1").Success);
    }

    [Fact]
    public void A_created_self_strategy_is_saved_and_can_be_deleted()
    {
        StrategyContext.Initialize();
        // A request carrying only a stock code is refused.
        Assert.False(_ops.CreateSelfStrategy(new SelfStrategyCreateRequest { StockCode = "000660" }).Success);

        var created = _ops.CreateSelfStrategy(new SelfStrategyCreateRequest
        {
            StockCode = "000660", StockName = "SK하이닉스",
            BuySlots = [new SlotSpec(1, 200_000), new SlotSpec(2, 190_000)],
            StopLossSlots = [new SlotSpec(1, 180_000)],
        });
        var item = Assert.Single(StrategyContext.SelfStrategies);
        Assert.Equal(created.Value, item.StrategyId);
        Assert.Equal([200_000d, 190_000d], item.BuySlots.Select(s => s.Price));

        StrategyContext.Initialize();
        // Clearing the context and loading from storage shows the strategy was persisted, not just
        // held in memory.
        StrategyStorageService.LoadAllSelfStrategies();
        Assert.Equal(created.Value, Assert.Single(StrategyContext.DomesticSelfStrategies).StrategyId);

        // DeleteStrategy looks in AllStrategies, so the loaded item is put there first. The second
        // delete of the same code finds nothing and fails.
        StrategyContext.AllStrategies.Add(StrategyContext.DomesticSelfStrategies[0]);
        Assert.True(_ops.DeleteStrategy("000660").Success);
        Assert.Empty(StrategyContext.AllStrategies);
        Assert.False(_ops.DeleteStrategy("000660").Success);
        StrategyContext.Initialize();
    }
}
