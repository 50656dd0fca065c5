/*
 * Watches live price ticks for subscribed strategies and raises a one-time alert when the price
 * reaches a watched slot price. Each strategy's stock code is registered once with YuantaService,
 * and that callback is kept so it can later be unregistered. On each tick the matching strategy's
 * buy, stop-loss, take-profit, upper-sell and lower-sell slots are compared with the close price.
 * A slot that is hit is stamped with AlertFiredAt so that it is skipped on later ticks. After any
 * hit the strategy is marked AlertFired, synced to OrderLevelContext and all strategies are saved.
 * Initialize must run before Current is used.
 */
using System.Linq;
using System.Windows;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Models.Chart;
using HtsClient.Models.Strategy;
using HtsClient.Views;

namespace HtsClient.Services;

/// <summary>
/// 실시간 시세 틱 구독 + StrategyItem의 감시 슬롯 도달 여부를 체크하여:
///   1. AlertFired 이벤트 발화 (외부 핸들러용)
///   2. 우하단 토스트 알림 + 확인 대화상자 (매수=위험색, 손절=정보색, 익절=성공색)
/// 각 슬롯은 1회만 발화되도록 슬롯 객체에 발화 체크 플래그(AlertFiredAt)를 사용한다.
/// </summary>
public class StrategyWatchAlertService
{
    /// <summary>
    /// Null until Initialize is called; each Initialize call replaces it with a new instance that
    /// starts with no subscriptions.
    /// </summary>
    public static StrategyWatchAlertService? Current { get; private set; }

    public static void Initialize(YuantaService yuantaService)
    {
        Current = new StrategyWatchAlertService(yuantaService);
    }

    public event Action<WatchAlertFiredEvent>? AlertFired;

    private readonly YuantaService _yuanta;
    /// <summary>
    /// Holds the exact delegate passed to RequestRealTimePrice for each code, so that
    /// UnRegisterRealTimePrice can remove that same delegate and nothing else.
    /// </summary>
    private readonly Dictionary<string, Action<string, StockPriceTickItem>> _callbacks = new();
    /// <summary>
    /// Guards RegisterWatch, so two strategies with the same stock code share one price
    /// subscription.
    /// </summary>
    private readonly HashSet<string> _subscribedCodes = new();

    private StrategyWatchAlertService(YuantaService yuantaService)
    {
        _yuanta = yuantaService;
    }

    /// <summary>앱 로드 시 이미 구독 중인(모든 상태) 종목들에 대해 시세 틱 구독을 시작한다.</summary>
    public void Start()
    {
        // Iterates over a copied list, not the live SubscribedStrategies collection.
        foreach (var item in StrategyContext.SubscribedStrategies.ToList())
            RegisterWatch(item);
    }

    /// <summary>사용자가 추가 진입 구독(보류/감시중)을 시작했을 때 호출.</summary>
    public void OnStrategySubscribed(StrategyItem item) => RegisterWatch(item);

    /// <summary>추가 진입 구독 해제(종료) 시 호출.</summary>
    public void OnStrategyUnsubscribed(StrategyItem item)
    {
        // Clears the code even when no callback is stored, so a later subscribe for it registers
        // again.
        _subscribedCodes.Remove(item.StockCode);
        if (_callbacks.TryGetValue(item.StockCode, out var cb))
        {
            _callbacks.Remove(item.StockCode);
            // 콜백별 해제라 실행 중인 전략 엔진의 시세 콜백은 그대로 남는다
            _yuanta.UnRegisterRealTimePrice(item.StockCode, cb);
        }
    }

    private void RegisterWatch(StrategyItem item)
    {
        if (_subscribedCodes.Contains(item.StockCode)) return;
        _subscribedCodes.Add(item.StockCode);
        // Only the tick's Close price is used for slot checks.
        Action<string, StockPriceTickItem> cb = (code, tick) => OnPriceTick(code, tick.Close);
        _callbacks[item.StockCode] = cb;
        _yuanta.RequestRealTimePrice(item.StockCode, cb);
    }

    private void OnPriceTick(string code, double price)
    {
        // If several subscribed strategies share a code, only the first one found is checked. A
        // tick that arrives after its strategy has left the list is dropped.
        var item = StrategyContext.SubscribedStrategies.FirstOrDefault(s => s.StockCode == code);
        if (item is null) return;

        CheckAlertSlots(item, price);
    }

    private void CheckAlertSlots(StrategyItem item, double price)
    {
        bool any = false;
        // A code containing any letter is formatted as dollars with four decimals, for example
        // 187.5 becomes "$187.5000". Any other code is formatted as won with no decimals, for
        // example 70000 becomes "70,000원".
        bool isOverseas = item.StockCode.Any(char.IsLetter);
        string FmtPrice(double p) => isOverseas ? $"${p:#,0.0000}" : $"{p:#,0}원";

        // Only unfired, non-market slots with a positive price are watched. A buy slot at 50,000
        // fires on a tick of 49,900 or on exactly 50,000.
        foreach (var s in item.BuySlots.Where(s => s.AlertFiredAt is null && !s.IsMarket && s.Price > 0))
        {
            if (price <= s.Price)
            {
                // The stamp is set before FireAlert, so a later tick, or a slot re-checked in this
                // same pass, does not alert again.
                s.AlertFiredAt = DateTime.Now;
                any = true;
                FireAlert(item, "매수 감시 도달", $"매수 {s.Index}차: {FmtPrice(s.Price)}\n현재가: {FmtPrice(price)}",
                    AlertType.Error, ToastType.Danger, "buy", s.Index, s.Price, price, "danger");
            }
        }
        foreach (var s in item.StopLossSlots.Where(s => s.AlertFiredAt is null && !s.IsMarket && s.Price > 0))
        {
            if (price <= s.Price)
            {
                s.AlertFiredAt = DateTime.Now;
                any = true;
                FireAlert(item, "손절 감시 도달", $"손절 {s.Index}차: {FmtPrice(s.Price)}\n현재가: {FmtPrice(price)}",
                    AlertType.Info, ToastType.Info, "stop", s.Index, s.Price, price, "info");
            }
        }
        // Take-profit fires upward, at or above the slot price, unlike the buy and stop-loss
        // checks above.
        foreach (var s in item.TakeProfitSlots.Where(s => s.AlertFiredAt is null && !s.IsMarket && s.Price > 0))
        {
            if (price >= s.Price)
            {
                s.AlertFiredAt = DateTime.Now;
                any = true;
                FireAlert(item, "익절 감시 도달", $"익절 {s.Index}차: {FmtPrice(s.Price)}\n현재가: {FmtPrice(price)}",
                    AlertType.Success, ToastType.Success, "profit", s.Index, s.Price, price, "success");
            }
        }
        // Upper-sell slots are checked only when the strategy has no take-profit slots. Otherwise
        // an empty collection makes the loop below do nothing.
        var sellUpSlots = item.TakeProfitSlots.Count > 0 ? new System.Collections.ObjectModel.ObservableCollection<PriceSlot>() : item.SellUpSlots;
        foreach (var s in sellUpSlots.Where(s => s.AlertFiredAt is null && !s.IsMarket && s.Price > 0))
        {
            if (price >= s.Price)
            {
                s.AlertFiredAt = DateTime.Now;
                any = true;
                FireAlert(item, "상단매도 감시 도달", $"상단매도 {s.Index}차: {FmtPrice(s.Price)}\n현재가: {FmtPrice(price)}",
                    AlertType.Success, ToastType.Success, "sellUp", s.Index, s.Price, price, "success");
            }
        }
        foreach (var s in item.SellDnSlots.Where(s => s.AlertFiredAt is null && !s.IsMarket && s.Price > 0))
        {
            if (price <= s.Price)
            {
                s.AlertFiredAt = DateTime.Now;
                any = true;
                FireAlert(item, "하단매도 감시 도달", $"하단매도 {s.Index}차: {FmtPrice(s.Price)}\n현재가: {FmtPrice(price)}",
                    AlertType.Success, ToastType.Success, "sellDown", s.Index, s.Price, price, "success");
            }
        }

        // Status change, sync and save happen once per tick, however many slots fired in it.
        if (any)
        {
            item.Status = StrategyStatus.AlertFired;
            OrderLevelContext.SyncFromWatch(item);
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
        }
    }

    private void FireAlert(StrategyItem item, string title, string detail,
        AlertType alertType, ToastType toastType,
        string slotType, int slotIndex, double slotPrice, double currentPrice, string severity)
    {
        var toastBody = $"[{item.StockName}({item.StockCode})]\n{detail}";
        var modalMsg = $"[{item.StockName}({item.StockCode})]\n{detail}\n\n직접 매매 여부를 확인해주세요.";

        // Invoke blocks the tick thread until the toast and dialog calls return on the UI thread.
        // With no Application, no UI is shown, but the event below is still raised.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            NotificationService.Show(title, toastBody, toastType);
            AlertDialog.Show(modalMsg, title, alertType);
        });

        // Any exception from an AlertFired subscriber is swallowed, so later subscribers in the
        // invocation list may not run.
        try
        {
            AlertFired?.Invoke(new WatchAlertFiredEvent(
                item, slotType, slotIndex, slotPrice, currentPrice, title, toastBody, severity));
        }
        catch (Exception)
        {
            // 외부 핸들러 실패는 파이프라인을 막지 않는다.
        }
    }
}
