/*
 * Links the desktop client to a phone through a SignalR relay hub. InitializeAsync builds the
 * shared MobileCommandHandler and price operations, registers hub callbacks, connects, joins as
 * this account, and hooks fill and watch-alert events. Each phone command arrives through
 * HandleCommandAsync, goes through DispatchAsync to the handler or price operations, and the
 * outcome goes back as a CommandResult tagged with the command id. All outgoing traffic goes
 * through SendEventAsync, which wraps the payload in an envelope and drops it while disconnected.
 * DisconnectAsync unhooks the events and stops the hub.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Models.Order;
using HtsClient.Models.Strategy;
using HtsClient.Operations;
using RenlaTix.Shared.Protocol;

namespace HtsClient.Services
{
    /// <summary>
    /// 모바일 릴레이 연결 (SignalR, ServerConfig.RelayUrl + "/hubs/relay").
    /// 데스크톱은 계좌번호(clientId)로 JoinDesktop 하고, 폰의 명령(ReceiveCommand)을 MobileCommandHandler로
    /// 처리해 결과를 CommandResult 이벤트로, 조회 결과와 알림은 SendEvent로 폰에 보낸다.
    /// </summary>
    public class MobileBridgeService
    {
        /// <summary>
        /// Assigned near the end of InitializeAsync; until then IsConnected is false and
        /// SendEventAsync sends nothing.
        /// </summary>
        private HubConnection? _hub;
        private YuantaService? _yuanta;
        private StrategyExecutionEngine? _engine;
        /// <summary>
        /// The account number passed to InitializeAsync; it names this desktop both in JoinDesktop
        /// and in every SendEvent.
        /// </summary>
        private string _clientId = string.Empty;
        private MobileCommandHandler? _handler;
        /// <summary>
        /// Price commands go here instead of to the handler. It is set before any command callback
        /// is registered, so DispatchAsync can use it with "!".
        /// </summary>
        private IPriceOperations? _priceOps;

        /// <summary>릴레이 서버 연결 상태 (true: 연결, false: 끊김)</summary>
        public event Action<bool>? ConnectionChanged;
        /// <summary>폰 접속 상태 (true: 폰 접속, false: 폰 끊김)</summary>
        public event Action<bool>? MobileConnected;

        /// <summary>
        /// False when no hub exists yet as well as in every non-Connected state, including
        /// reconnecting.
        /// </summary>
        public bool IsConnected => _hub?.State == HubConnectionState.Connected;

        /// <summary>
        /// 명령 처리기를 만들고 릴레이에 연결한다. priceManager/priceOps 가 null 이면 직접 만든다.
        /// </summary>
        internal async Task InitializeAsync(YuantaService yuanta, StrategyExecutionEngine? engine, string accountNumber,
            MobilePriceManager? priceManager, IPriceOperations? priceOps,
            IStrategyOperations? strategyOps, IOrderOperations? orderOps, IWatchlistOperations? watchlistOps)
        {
            _yuanta = yuanta;
            _engine = engine;
            _clientId = accountNumber;

            // The manager and handler get lambdas instead of values, so they read _hub and the
            // other fields at call time. That lets them see the hub that is assigned later in this
            // method.
            priceManager ??= new MobilePriceManager(() => _hub, () => _yuanta, () => _clientId);
            _priceOps = priceOps ?? new PriceOperations(() => priceManager);
            _handler = new MobileCommandHandler(() => _hub, () => _yuanta, () => _engine, () => _clientId, SendEventAsync);
            _handler.SetPriceManager(priceManager);
            // Operations that were not supplied are left unset on the handler; only the price
            // manager is always provided.
            if (strategyOps != null) _handler.SetStrategyOperations(strategyOps);
            if (orderOps != null) _handler.SetOrderOperations(orderOps);
            if (watchlistOps != null) _handler.SetWatchlistOperations(watchlistOps);

            var hub = new HubConnectionBuilder()
                .WithUrl(ServerConfig.RelayUrl + "/hubs/relay")
                // 튜플 페이로드(SendMobileEventAsync)도 필드(item1..)로 직렬화
                .AddJsonProtocol(o => o.PayloadSerializerOptions.IncludeFields = true)
                .WithAutomaticReconnect()
                .Build();
            // Callbacks are registered before StartAsync, so no command or presence message can
            // arrive without a handler.
            hub.On<MobileCommand>("ReceiveCommand", HandleCommandAsync);
            hub.On<bool>("MobileConnected", online => MobileConnected?.Invoke(online));
            hub.Reconnecting += _ => { ConnectionChanged?.Invoke(false); return Task.CompletedTask; };
            // SendAsync does not wait for the server's result, unlike the InvokeAsync used on the
            // first join; ConnectionChanged(true) fires once the join is sent.
            hub.Reconnected += async _ =>
            {
                // 그룹은 연결마다라서 재연결 후 다시 참가
                await hub.SendAsync("JoinDesktop", _clientId);
                ConnectionChanged?.Invoke(true);
            };
            // Closed fires once automatic reconnection gives up or the connection is stopped;
            // either way listeners see false.
            hub.Closed += _ => { ConnectionChanged?.Invoke(false); return Task.CompletedTask; };
            _hub = hub;

            await hub.StartAsync();
            // InvokeAsync waits for the server to finish JoinDesktop and throws if it fails, so
            // InitializeAsync does not report a connection that never joined.
            await hub.InvokeAsync("JoinDesktop", _clientId);
            AppLogger.Mobile($"릴레이 연결: {ServerConfig.RelayUrl} clientId={_clientId}");
            ConnectionChanged?.Invoke(true);

            // 체결 통보와 감시 알림을 폰으로 전달
            _yuanta.OrderNotified += OnOrderNotified;
            // Subscribed only if an alert service instance exists at this moment; one created
            // later is not hooked.
            if (StrategyWatchAlertService.Current != null) StrategyWatchAlertService.Current.AlertFired += OnWatchAlertFired;
        }

        /// <summary>이벤트 1건을 폰으로 보낸다</summary>
        public Task SendMobileEventAsync(EventType type, EventPriority priority, object payload) =>
            SendEventAsync(type, priority, payload);

        /// <summary>현재 상태(계좌, 보유, 전략, 미체결, 관심, 방송 전략)를 각 이벤트로 보낸다</summary>
        public async Task SendSnapshotAsync()
        {
            // Does nothing until InitializeAsync has run and while disconnected. Otherwise the six
            // requests run one after another, each sending its own event.
            if (_handler == null || !IsConnected) return;
            await _handler.DoRequestAccountAsync();
            await _handler.DoRequestHoldingsAsync();
            await _handler.DoRequestStrategiesAsync();
            await _handler.DoRequestOrdersAsync();
            await _handler.DoRequestWatchlistAsync();
            await _handler.DoGetPublishedStrategiesAsync();
        }

        public async Task DisconnectAsync()
        {
            var hub = _hub;
            if (hub == null) return;
            // Events are unhooked before the hub stops, so no fill or alert tries to send over a
            // closing connection.
            if (_yuanta != null) _yuanta.OrderNotified -= OnOrderNotified;
            if (StrategyWatchAlertService.Current != null) StrategyWatchAlertService.Current.AlertFired -= OnWatchAlertFired;
            await hub.StopAsync();
            await hub.DisposeAsync();
        }

        /// <summary>실행 슬롯 → 모바일 슬롯</summary>
        public static SlotDefinition MapSlot(ExecutionSlot slot) =>
            new() { Price = slot.Price, IsMarket = slot.ValueType == SplitValueType.Market };

        /// <summary>
        /// Every event carries the clientId and an envelope of type, priority, payload and a UTC
        /// timestamp. While disconnected the event is dropped and the returned task is already
        /// complete.
        /// </summary>
        private Task SendEventAsync(EventType type, EventPriority priority, object payload) =>
            IsConnected
                ? _hub!.SendAsync("SendEvent", _clientId, new { type, priority, payload, timestamp = DateTime.UtcNow })
                : Task.CompletedTask;

        /// <summary>체결 통보 → OrderFill</summary>
        private async void OnOrderNotified(OrderNotification noti)
        {
            // Only fill notices are forwarded; every other notice is ignored.
            if (!noti.IsFill) return;
            await SendSafeAsync(EventType.OrderFill, new
            {
                stockCode = noti.StockCode, stockName = noti.StockName, isBuy = noti.IsBuy,
                price = noti.ChePrice, quantity = noti.CheQty
            });
        }

        /// <summary>감시 슬롯 도달 → WatchAlert (data 에 NotificationMeta 키)</summary>
        private async void OnWatchAlertFired(WatchAlertFiredEvent e) =>
            await SendSafeAsync(EventType.WatchAlert, new
            {
                stockCode = e.Item.StockCode, stockName = e.Item.StockName,
                data = new Dictionary<string, object>
                {
                    [NotificationMeta.SeverityKey] = e.Severity,
                    [NotificationMeta.TitleOverrideKey] = e.Title,
                    [NotificationMeta.BodyOverrideKey] = e.Body,
                    [NotificationMeta.SlotIndexKey] = e.SlotIndex,
                    [NotificationMeta.SlotTypeKey] = e.SlotType
                }
            });

        /// <summary>
        /// The event handlers above are async void, so an exception would otherwise surface on the
        /// caller's synchronization context. Failures are logged and swallowed here.
        /// </summary>
        private async Task SendSafeAsync(EventType type, object payload)
        {
            try { await SendEventAsync(type, EventPriority.Normal, payload); }
            catch (Exception ex) { AppLogger.Mobile($"{type} 전송 실패: {ex.Message}"); }
        }

        /// <summary>폰 명령: {commandId, type, data}</summary>
        private class MobileCommand
        {
            public string CommandId { get; set; } = string.Empty;
            public CommandType Type { get; set; }
            public Dictionary<string, object>? Data { get; set; }
        }

        /// <summary>
        /// Any exception from dispatch becomes a failed result carrying its message. The phone
        /// therefore gets a CommandResult with the same commandId for every command, success or
        /// failure.
        /// </summary>
        private async Task HandleCommandAsync(MobileCommand cmd)
        {
            (bool ok, string msg) res;
            try { res = await DispatchAsync(cmd.Type, cmd.Data); }
            catch (Exception ex) { res = (false, ex.Message); }
            AppLogger.Mobile($"명령 {cmd.Type} ({cmd.CommandId}): {res.ok} {res.msg}");
            await SendEventAsync(EventType.CommandResult, EventPriority.Normal,
                new { commandId = cmd.CommandId, success = res.ok, message = res.msg });
        }

        /// <summary>엔진을 직접 부르는 명령(시작, 청산)은 엔진 상태를 다루는 UI(Dispatcher) 스레드에서 실행</summary>
        private static (bool, string) OnUi(Func<(bool, string)> run)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? run() : dispatcher.Invoke(run);
        }

        private async Task<(bool ok, string msg)> DispatchAsync(CommandType type, Dictionary<string, object>? data)
        {
            var h = _handler!;
            // Read once for the price commands; a missing stockCode becomes an empty string and is
            // passed on as is.
            var code = MobileCommandHandler.GetString(data, "stockCode") ?? string.Empty;
            // Turns an OperationResult into the (ok, msg) tuple that every switch arm returns.
            static (bool, string) R(OperationResult r) => (r.Success, r.Message);
            // Only StartStrategy and Liquidate are moved to the UI thread here; other handler
            // calls run on the hub callback thread or handle threading themselves. An unknown type
            // gives a failed result instead of throwing.
            return type switch
            {
                CommandType.StartStrategy => OnUi(() => h.DoStartStrategy(data)),
                CommandType.StopStrategy => h.DoStopStrategy(data),
                CommandType.ForceStopStrategy => h.DoForceStopStrategy(data),
                CommandType.DeleteStrategy => h.DoDeleteStrategy(data),
                CommandType.ApplyPendingUpdate => h.DoApplyPendingUpdate(data),
                CommandType.RejectPendingUpdate => h.DoRejectPendingUpdate(data),
                CommandType.Liquidate => OnUi(() => h.DoLiquidate(data)),
                CommandType.ManualBuy => h.DoManualBuy(data),
                CommandType.ManualSell => h.DoManualSell(data),
                CommandType.CancelOrder => h.DoCancelOrder(data),
                CommandType.CorrectOrder => h.DoCorrectOrder(data),
                CommandType.CreateSelfStrategy => h.DoCreateSelfStrategy(data),
                CommandType.EditStrategy => h.DoEditStrategy(data),
                CommandType.SearchStock => await h.DoSearchStockAsync(data),
                CommandType.GetStockList => await h.DoGetStockListAsync(),
                CommandType.RequestChart => await h.DoRequestChartAsync(data),
                CommandType.RequestQuote => await h.DoRequestQuoteAsync(data),
                CommandType.RequestAccount => await h.DoRequestAccountAsync(),
                CommandType.RequestHoldings => await h.DoRequestHoldingsAsync(),
                CommandType.RequestStrategies => await h.DoRequestStrategiesAsync(),
                CommandType.RequestOrders => await h.DoRequestOrdersAsync(),
                CommandType.RequestWatchlist => await h.DoRequestWatchlistAsync(),
                CommandType.AddWatchlistItem => h.DoAddWatchlistItem(data),
                CommandType.RemoveWatchlistItem => h.DoRemoveWatchlistItem(data),
                CommandType.GetPublishedStrategies => await h.DoGetPublishedStrategiesAsync(),
                CommandType.SubscribeStrategy => h.DoSubscribeStrategy(data),
                CommandType.UnsubscribeStrategy => h.DoUnsubscribeStrategy(data),
                CommandType.SubscribePrice => R(_priceOps!.SubscribePrice(code, true)),
                CommandType.UnsubscribePrice => R(_priceOps!.SubscribePrice(code, false)),
                CommandType.SubscribeHoga => R(_priceOps!.SubscribeHoga(code, true)),
                CommandType.UnsubscribeHoga => R(_priceOps!.SubscribeHoga(code, false)),
                CommandType.SetWatchAlert => R(_priceOps!.SetWatchAlert(code,
                    MobileCommandHandler.GetDouble(data, "targetPrice"), MobileCommandHandler.GetString(data, "direction") ?? string.Empty)),
                CommandType.RemoveWatchAlert => R(_priceOps!.RemoveWatchAlert(code)),
                CommandType.RefreshState => await Refresh(),
                _ => (false, $"알 수 없는 명령: {type}")
            };

            // RefreshState resends the full snapshot and reports success even when
            // SendSnapshotAsync returns early because it is disconnected.
            async Task<(bool, string)> Refresh()
            {
                await SendSnapshotAsync();
                return (true, "상태 전송");
            }
        }
    }
}
