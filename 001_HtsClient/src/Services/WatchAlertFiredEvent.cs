using HtsClient.Models.Strategy;

namespace HtsClient.Services;

/// <summary>감시 알림 발생 (slotType: buy/stop/profit/sellUp/sellDown, severity: NotificationMeta 값)</summary>
public record WatchAlertFiredEvent(
    StrategyItem Item, string SlotType, int SlotIndex, double SlotPrice, double CurrentPrice,
    string Title, string Body, string Severity);
