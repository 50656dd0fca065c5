/*
 * Lets a phone subscribe to and unsubscribe from real-time trade prices for stock codes through
 * YuantaService, and forwards each incoming tick to the relay hub as a PriceTick. The hub, the
 * broker service and the client id are fetched through delegates on every call. If the hub is not
 * connected when a tick arrives, that tick is dropped.
 */
using Microsoft.AspNetCore.SignalR.Client;
using HtsClient.Models.Chart;
using RenlaTix.Shared.Protocol;

namespace HtsClient.Services
{
    /// <summary>
    /// 모바일 시세 구독 관리: YuantaService 실시간 체결가를 등록/해제하고, 들어오는 틱을
    /// 릴레이 허브의 SendPriceTick(clientId, PriceTick)으로 폰에 보낸다.
    /// </summary>
    public class MobilePriceManager
    {
        /// <summary>
        /// The getters are called on every request and every tick, so a hub or broker session that
        /// is replaced later is picked up without rebuilding this object.
        /// </summary>
        private readonly Func<HubConnection?> _getHub;
        private readonly Func<YuantaService?> _getYuanta;
        private readonly Func<string> _getClientId;
        // 같은 델리게이트로 등록/해제해야 YuantaService 가 같은 콜백으로 본다
        private readonly Action<string, StockPriceTickItem> _onTick;

        public MobilePriceManager(Func<HubConnection?> getHub, Func<YuantaService?> getYuanta, Func<string> getClientId)
        {
            _getHub = getHub;
            _getYuanta = getYuanta;
            _getClientId = getClientId;
            // A single delegate instance is kept so that the unsubscribe call matches the one that
            // was registered.
            _onTick = OnTick;
        }

        /// <summary>종목 실시간 시세 구독(subscribe=true) 또는 해제</summary>
        public void HandlePriceRequest(string stockCode, bool subscribe)
        {
            var yuanta = _getYuanta();
            // With no broker session or an empty code, the request is ignored without logging.
            if (yuanta == null || string.IsNullOrEmpty(stockCode)) return;
            if (subscribe)
            {
                // RequestRealTimePrice returns an already completed task, so GetResult does not
                // wait on any I/O here.
                var (ok, msg) = yuanta.RequestRealTimePrice(stockCode, _onTick).GetAwaiter().GetResult();
                AppLogger.Mobile($"시세 구독 {stockCode}: {ok} {msg}");
            }
            else
            {
                yuanta.UnRegisterRealTimePrice(stockCode, _onTick);
                AppLogger.Mobile($"시세 해제 {stockCode}");
            }
        }

        private void OnTick(string code, StockPriceTickItem tick)
        {
            var hub = _getHub();
            // A null hub or any state other than Connected makes the comparison true, so the tick
            // is skipped.
            if (hub?.State != HubConnectionState.Connected) return;
            var priceTick = new PriceTick
            {
                StockCode = code,
                Price = (decimal)tick.Close,
                Diff = (decimal)tick.Diff,
                Rate = (decimal)tick.Rate,
                Volume = (long)tick.Volume
            };
            // 틱마다 기다리지 않고 보낸다. 실패는 로그만 남긴다.
            _ = hub.SendAsync("SendPriceTick", _getClientId(), priceTick).ContinueWith(
                t => AppLogger.Mobile($"SendPriceTick 실패: {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
