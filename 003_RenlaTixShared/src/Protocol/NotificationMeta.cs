namespace RenlaTix.Shared.Protocol;

/// <summary>
/// RedEngine → RedAdmin 알림 이벤트(CommandResult/OrderCorrected/WatchAlert 등)의
/// Data 딕셔너리에 실리는 메타데이터 키/값 규약.
///
/// 이 값들은 와이어 포맷의 일부이므로 한 곳에 상수로 모아둔다. RedEngine(발신)과
/// RedAdmin(생성)이 동일 소스를 참조해 오타로 인한 분기 불일치를 방지한다.
/// </summary>
public static class NotificationMeta
{
    /// <summary>알림 심각도 키 (severity)</summary>
    public const string SeverityKey = "severity";
    /// <summary>제목 오버라이드 키 (titleOverride)</summary>
    public const string TitleOverrideKey = "titleOverride";
    /// <summary>본문 오버라이드 키 (bodyOverride)</summary>
    public const string BodyOverrideKey = "bodyOverride";
    /// <summary>전략 sub-step 키 (subStep) — 분할매수/매도 진입</summary>
    public const string SubStepKey = "subStep";
    /// <summary>Slot 인덱스 키 (slotIndex)</summary>
    public const string SlotIndexKey = "slotIndex";
    /// <summary>Slot 타입 키 (slotType)</summary>
    public const string SlotTypeKey = "slotType";
    /// <summary>알림 심각도 값</summary>
    public const string SeverityInfo = "info";
    public const string SeveritySuccess = "success";
    public const string SeverityWarning = "warning";
    public const string SeverityDanger = "danger";
    /// <summary>Slot 타입 값</summary>
    public const string SlotTypeBuy = "buy";
    public const string SlotTypeStop = "stop";
    public const string SlotTypeProfit = "profit";
    public const string SlotTypeSellUp = "sellUp";
    public const string SlotTypeSellDown = "sellDown";
}
