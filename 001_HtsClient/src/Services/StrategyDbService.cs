/*
 * Keeps the shared strategy lists in StrategyContext in step with the server, and wraps the
 * server's strategy API calls. Server data arrives two ways: LoadInitialDataAsync pulls published
 * strategies through StrategyApiService, and HandleTcpMessage parses JSON pushed by
 * TcpPushService. Both paths build ServerStrategyRow objects and queue them on the UI dispatcher.
 * There, ProcessInitialResults, ProcessPublished and ProcessWithdrawn update BroadcastStrategies
 * and AllStrategies, save AllStrategies through StrategyStorageService and raise the events.
 * Publish and draft calls turn the slot collections into one JSON string; loading puts slots back
 * and keeps AlertFiredAt on slots whose index and price are unchanged.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Models;
using HtsClient.Models.Strategy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HtsClient.Services;

/// <summary>
/// 서버 DB 기반 전략 관리.
/// 서버 API로 전략 CRUD, TCP로 실시간 push 수신.
/// </summary>
public class StrategyDbService : IDisposable
{
    // ─── 이벤트 ───

    /// <summary>새 전략 수신 시 발생 (UI에서 구독)</summary>
    public event Action<StrategyItem>? NewStrategyReceived;

    /// <summary>구독 중인 전략의 버전 갱신 시 발생 (변경 요약 포함)</summary>
    public event Action<StrategyItem, string?>? StrategyVersionUpdated;

    /// <summary>전략 회수 시 발생</summary>
    public event Action<StrategyItem>? StrategyWithdrawn;

    // ─── 필드 ───

    private readonly TcpPushService _tcpPushService;
    /// <summary>
    /// Set by Dispose so that a second call does not try to unsubscribe again.
    /// </summary>
    private bool _disposed;

    // ─── 생성자 ───

    public StrategyDbService(TcpPushService tcpPushService)
    {
        _tcpPushService = tcpPushService;
        // The subscription starts before any initial load, so pushes can reach BroadcastStrategies
        // first; ProcessInitialResults skips ids already present for that reason.
        _tcpPushService.MessageReceived += HandleTcpMessage;
    }

    // ─── 초기 로드 (서버 API) ───

    /// <summary>
    /// 서버에서 활성 전략 목록을 로드하여 StrategyContext에 채운다.
    /// </summary>
    public async Task LoadInitialDataAsync()
    {
        // Any failure, network or parsing, is swallowed here, so callers get a completed task and
        // the lists stay as they were.
        try
        {
            var serverData = await StrategyApiService.GetPublishedStrategiesAsync();
            // A null or empty result queues no UI work at all.
            if (serverData == null || serverData.Count == 0) return;

            // API results are copied into the same row type the push path uses, with a null Reason
            // turned into "". The rows are then queued with BeginInvoke, so this method returns
            // before the lists change; with no Application or dispatcher the rows are dropped.
            var serverRows = serverData.Select(s => new ServerStrategyRow
            {
                Id = s.Id,
                Version = s.Version,
                StockCode = s.StockCode,
                StockName = s.StockName,
                Market = s.Market,
                Kind = s.Kind,
                BidAsk = s.BidAsk,
                Reason = s.Reason ?? "",
                Status = s.Status,
                CreatedAt = s.CreatedAt,
                ExpiryAt = s.ExpiryAt,
                UpdatedAt = s.UpdatedAt,
                SlotsJson = s.SlotsJson
            }).ToList();

            // UI 스레드에서 StrategyContext 갱신
            Application.Current?.Dispatcher?.BeginInvoke(() => ProcessInitialResults(serverRows));
        }
        catch (Exception)
        {
            // 초기 로드 실패는 무시
        }
    }

    /// <summary>
    /// 서버에서 받은 활성 전략 목록을 처리하여 StrategyContext를 갱신한다.
    /// UI 스레드 전용.
    /// </summary>
    private void ProcessInitialResults(List<ServerStrategyRow> serverRows)
    {
        // Each row is inserted at index 0, so server order [A, B, C] ends up as C, B, A above
        // anything pushed earlier.
        foreach (var row in serverRows)
        {
            // Status is compared as plain text; withdrawn rows never reach the broadcast list.
            if (row.Status == "Withdrawn")
                continue;
            // 이미 수신된 전략(로드 중 도착한 push)은 다시 넣지 않는다
            if (StrategyContext.BroadcastStrategies.Any(s => s.StrategyId == row.Id))
                continue;

            var item = RowToStrategyItem(row);
            // Marks the item as already seen, unlike pushed items, which ProcessPublished marks
            // new.
            item.IsNew = false; // 초기 로드는 열어본 것으로 취급

            StrategyContext.BroadcastStrategies.Insert(0, item);

            // 구독 동기화: serverVersion 세팅 + pending 업데이트 감지
            var existing = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == row.Id);
            // A match in AllStrategies is the user's own saved copy; its server-side fields are
            // refreshed, and a Market or BidAsk text that fails to parse leaves the old value.
            if (existing != null)
            {
                existing.ServerVersion = row.Version;
                existing.ExpiryAt = row.ExpiryAt;
                existing.Reason = row.Reason;
                existing.Kind = row.Kind;
                existing.StockName = row.StockName;
                if (Enum.TryParse<StrategyBidAsk>(row.BidAsk, out var ba))
                    existing.BidAsk = ba;
                if (Enum.TryParse<MarketType>(row.Market, out var mt))
                    existing.Market = mt;

                // Copies subscription state onto the fresh broadcast item so that the broadcast
                // list shows the user's subscription.
                if (existing.Status == StrategyStatus.Subscribed ||
                    existing.Status == StrategyStatus.AlertFired)
                {
                    item.Status = existing.Status;
                    item.SubscribedAt = existing.SubscribedAt;
                    item.AcceptedVersion = existing.AcceptedVersion;
                }
                // LatestSeenVersion is the highest version the user was already told about.
                // Example: seen 3, server 5 sets it to 5 and flags a pending update; a later load
                // that still returns 5 changes nothing.
                if (row.Version > existing.LatestSeenVersion)
                {
                    existing.LatestSeenVersion = row.Version;
                    existing.HasPendingUpdate = true;
                    item.HasPendingUpdate = true;
                    // The whole list is saved once for each row that raised a flag.
                    StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
                }
            }
        }
    }

    // ─── TCP 수신 처리 ───

    /// <summary>
    /// TCP 메시지 수신 핸들러.
    /// strategy_published / strategy_withdrawn 타입 처리 후 UI 스레드로 마샬링.
    /// </summary>
    public void HandleTcpMessage(string json)
    {
        try
        {
            // DateParseHandling.None keeps the date fields as the server's raw text, so ParseUtc
            // reads that text rather than a value Json.NET has already converted.
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            var message = JObject.Load(reader);
            // A missing or unknown type matches neither branch, and the message is ignored.
            var type = message["type"]?.Value<string>();

            if (type == "strategy_published")
            {
                var data = message["data"];
                if (data == null) return;

                // Missing fields become "" or 0, and Status is fixed to "Published" whatever the
                // push contains.
                var row = new ServerStrategyRow
                {
                    Id = data["id"]?.Value<string>() ?? "",
                    Version = data["version"]?.Value<int>() ?? 0,
                    StockCode = data["stock_code"]?.Value<string>() ?? "",
                    StockName = data["stock_name"]?.Value<string>() ?? "",
                    Market = data["market"]?.Value<string>() ?? "",
                    Kind = data["kind"]?.Value<string>() ?? "",
                    BidAsk = data["bid_ask"]?.Value<string>() ?? "",
                    Reason = data["reason"]?.Value<string>() ?? "",
                    Status = "Published",
                    CreatedAt = ParseUtc(data["created_at"]?.ToString()),
                    ExpiryAt = ParseUtc(data["expiry_at"]?.ToString()),
                    UpdatedAt = ParseUtc(data["updated_at"]?.ToString()),
                    SlotsJson = data["slots_json"]?.Value<string>()
                };

                // change_summary is optional and is passed on only to StrategyVersionUpdated
                // handlers.
                string? changeSummary = data["change_summary"]?.Value<string>();
                // The handler runs on whatever thread TcpPushService raises it from, so list
                // changes are marshaled to the UI thread.
                Application.Current?.Dispatcher?.BeginInvoke(() => ProcessPublished(row, changeSummary));
            }
            else if (type == "strategy_withdrawn")
            {
                var strategyId = message["data"]?["id"]?.Value<string>();
                // A withdraw message without an id is dropped.
                if (string.IsNullOrEmpty(strategyId)) return;
                Application.Current?.Dispatcher?.BeginInvoke(() => ProcessWithdrawn(strategyId));
            }
        }
        catch (Exception)
        {
            // JSON 형식 오류는 무시
        }
    }

    /// <summary>
    /// Runs on the UI thread for each published push. An unknown id becomes a new broadcast item; a
    /// known id is updated in place. The matching AllStrategies entry is then refreshed either way.
    /// </summary>
    private void ProcessPublished(ServerStrategyRow row, string? changeSummary)
    {
        var existingBroadcast = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == row.Id);
        var existingAll = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == row.Id);

        // For a new strategy: it is marked new, put at the top, logged, and NewStrategyReceived is
        // raised.
        if (existingBroadcast == null)
        {
            // ── 신규 전략 ──
            var item = RowToStrategyItem(row);
            item.IsNew = true;
            StrategyContext.BroadcastStrategies.Insert(0, item);
            AppLogger.Broadcast($"[수신] {item.StockName}({item.StockCode}) {item.Kind} {item.BidAsk}");
            NewStrategyReceived?.Invoke(item);
        }
        else
        {
            // ── 기존 전략 버전 업데이트 → 만료 시각이 바뀌면 맨 위 이동 ──
            bool wasMoved = existingBroadcast.ExpiryAt != row.ExpiryAt;

            // The move flag above is computed before ExpiryAt is overwritten here; comparing
            // afterwards would always find the two values equal.
            existingBroadcast.Version = row.Version;
            existingBroadcast.ServerVersion = row.Version;
            existingBroadcast.ExpiryAt = row.ExpiryAt;
            existingBroadcast.Reason = row.Reason;
            existingBroadcast.Kind = row.Kind;
            existingBroadcast.StockName = row.StockName;
            if (Enum.TryParse<StrategyBidAsk>(row.BidAsk, out var bidAsk))
                existingBroadcast.BidAsk = bidAsk;
            if (Enum.TryParse<MarketType>(row.Market, out var mkt))
                existingBroadcast.Market = mkt;

            // Remove followed by Insert(0) moves the item to the top and marks it new; if the
            // expiry is unchanged, the item keeps its place.
            if (wasMoved)
            {
                StrategyContext.BroadcastStrategies.Remove(existingBroadcast);
                existingBroadcast.IsNew = true;
                StrategyContext.BroadcastStrategies.Insert(0, existingBroadcast);
            }
        }

        // allStrategies 쪽도 갱신
        if (existingAll != null)
        {
            // ServerVersion is refreshed whatever the subscription status.
            existingAll.ServerVersion = row.Version;
            if (existingAll.Status == StrategyStatus.Subscribed ||
                existingAll.Status == StrategyStatus.AlertFired)
            {
                // Only an item that was already in BroadcastStrategies before this push gets the
                // subscription fields copied.
                if (existingBroadcast != null)
                {
                    existingBroadcast.Status = existingAll.Status;
                    existingBroadcast.SubscribedAt = existingAll.SubscribedAt;
                    existingBroadcast.AcceptedVersion = existingAll.AcceptedVersion;
                }
                // Only a version above LatestSeenVersion flags the update and raises the event. A
                // repeated push of the same version does nothing here. Example: seen 2, push 3
                // fires once; a second push of 3 does not.
                if (row.Version > existingAll.LatestSeenVersion)
                {
                    existingAll.LatestSeenVersion = row.Version;
                    existingAll.HasPendingUpdate = true;
                    existingAll.IsNew = true;
                    if (existingBroadcast != null)
                    {
                        existingBroadcast.HasPendingUpdate = true;
                        existingBroadcast.IsNew = true;
                    }
                    // Saving happens before StrategyVersionUpdated runs, so handlers see the saved
                    // state.
                    StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
                    StrategyVersionUpdated?.Invoke(existingAll, changeSummary);
                }
            }
            // These fields are written after the event has fired, so StrategyVersionUpdated
            // handlers still see the previous ExpiryAt, Reason, Kind and name on existingAll.
            existingAll.ExpiryAt = row.ExpiryAt;
            existingAll.Reason = row.Reason;
            existingAll.Kind = row.Kind;
            existingAll.StockName = row.StockName;
            if (Enum.TryParse<StrategyBidAsk>(row.BidAsk, out var allBidAsk))
                existingAll.BidAsk = allBidAsk;
            if (Enum.TryParse<MarketType>(row.Market, out var allMkt))
                existingAll.Market = allMkt;
        }
    }

    /// <summary>
    /// Removes the id from both lists; an id found in neither list changes nothing and raises no
    /// event.
    /// </summary>
    private void ProcessWithdrawn(string strategyId)
    {
        var existingBroadcast = StrategyContext.BroadcastStrategies.FirstOrDefault(s => s.StrategyId == strategyId);
        var existingAll = StrategyContext.AllStrategies.FirstOrDefault(s => s.StrategyId == strategyId);

        if (existingBroadcast != null)
            StrategyContext.BroadcastStrategies.Remove(existingBroadcast);

        if (existingAll != null)
        {
            // The event fires before removal, so handlers can still find the item in
            // AllStrategies; the list is saved after the removal.
            StrategyWithdrawn?.Invoke(existingAll);
            StrategyContext.AllStrategies.Remove(existingAll);
            StrategyStorageService.SaveAllStrategies(StrategyContext.AllStrategies);
        }
    }

    // ─── 전략 CRUD (서버 API) ───

    /// <summary>전략 발행 → POST/PUT 서버 API 호출.</summary>
    public async Task<(bool success, string error)> PublishStrategyAsync(StrategyItem item, string? changeSummary = null)
    {
        // Returns (true, "") on success, or (false, message) with the server's text or the
        // exception message.
        try
        {
            var slotsJson = SerializeSlots(item);
            // The item's current Version is sent as ExpectedVersion.
            var data = new StrategyData
            {
                Id = item.StrategyId,
                ExpectedVersion = item.Version,
                StockCode = item.StockCode,
                StockName = item.StockName,
                Market = item.Market.ToString(),
                Kind = item.Kind,
                BidAsk = item.BidAsk.ToString(),
                Reason = item.Reason,
                Status = item.Status.ToString(),
                ExpiryAt = item.ExpiryAt,
                SlotsJson = slotsJson
            };

            // On success, the second value holds the response body rather than an error.
            var (success, error) = await StrategyApiService.PublishStrategyAsync(data, changeSummary);
            if (success)
            {
                // 서버 응답이 StrategyData 형태이면 Version 필드 사용, 아니면 +1
                try
                {
                    // error는 실제로 응답 본문이므로 JSON으로 시도 → 실패하면 +1
                    var serverData = Newtonsoft.Json.JsonConvert.DeserializeObject<StrategyData>(error ?? "",
                        new Newtonsoft.Json.JsonSerializerSettings { DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc });
                    // A body that parses as StrategyData supplies the new Version. A null result
                    // or a parse failure falls back to ExpectedVersion + 1. Example: sent 4 with a
                    // non-JSON body gives 5.
                    if (serverData != null)
                        item.Version = serverData.Version;
                    else
                        item.Version = data.ExpectedVersion + 1;
                }
                catch
                {
                    item.Version = data.ExpectedVersion + 1;
                }
                // Success always reports an empty error string, whatever the body contained.
                return (true, string.Empty);
            }
            return (false, error);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>초안 저장 → POST or PUT.</summary>
    public async Task<(bool success, string error)> SaveDraftAsync(StrategyItem item)
    {
        try
        {
            var slotsJson = SerializeSlots(item);
            // No ExpectedVersion is sent for drafts, and Status is always "Draft" whatever the
            // item's own status is.
            var data = new StrategyData
            {
                Id = item.StrategyId,
                StockCode = item.StockCode,
                StockName = item.StockName,
                Market = item.Market.ToString(),
                Kind = item.Kind,
                BidAsk = item.BidAsk.ToString(),
                Reason = item.Reason,
                Status = "Draft",
                ExpiryAt = item.ExpiryAt,
                SlotsJson = slotsJson
            };

            (bool success, string error) result;

            // v1(최초 슬롯 저장)은 신규 초안이므로 POST를 우선 시도한다.
            if (item.Version == 1)
            {
                // Version 1 is treated as an unsaved draft. Any successful save, by POST or the
                // PUT fallback, sets Version to 0, so later saves take the PUT-only branch.
                result = await StrategyApiService.CreateStrategyAsync(data);
                if (result.success)
                    item.Version = 0;
                else
                {
                    // 이미 행이 있으면 POST가 실패하므로 PUT으로 폴백
                    result = await StrategyApiService.UpdateDraftAsync(data);
                    if (result.success) item.Version = 0;
                }
            }
            else
            {
                // Any other Version goes straight to PUT and is left unchanged.
                result = await StrategyApiService.UpdateDraftAsync(data);
            }

            return result;
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>초안 삭제.</summary>
    public async Task<bool> DeleteDraftAsync(string strategyId)
    {
        try
        {
            // Exceptions become false, so callers cannot tell a thrown error from a refusal.
            return await StrategyApiService.DeleteDraftAsync(strategyId);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>발행 전략 회수.</summary>
    public async Task<bool> WithdrawStrategyAsync(string strategyId)
    {
        try
        {
            // Exceptions become false, the same as a refused withdraw.
            return await StrategyApiService.WithdrawStrategyAsync(strategyId);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ─── 어드민 조회 ───

    /// <summary>서버에서 전체 전략 목록(초안 포함) 로드.</summary>
    public async Task<List<StrategyItem>> LoadAdminStrategiesAsync()
    {
        // The list is built in place, so a failure partway returns the items added before it; a
        // failure before the first item returns an empty list.
        var result = new List<StrategyItem>();
        try
        {
            var serverData = await StrategyApiService.GetAdminStrategiesAsync();
            if (serverData == null) return result;

            foreach (var s in serverData)
            {
                // Unknown Market or BidAsk text falls back to Domestic or NewAsk, so one bad row
                // does not drop the list.
                if (!Enum.TryParse<MarketType>(s.Market, out var market)) market = MarketType.Domestic;
                if (!Enum.TryParse<StrategyBidAsk>(s.BidAsk, out var bidAsk)) bidAsk = StrategyBidAsk.NewAsk;
                // Any status text other than "Draft" maps to Published.
                var status = s.Status == "Draft" ? StrategyStatus.Draft : StrategyStatus.Published;

                var item = new StrategyItem
                {
                    StrategyId = s.Id,
                    Version = s.Version,
                    StockCode = s.StockCode,
                    StockName = s.StockName,
                    Market = market,
                    Kind = s.Kind,
                    BidAsk = bidAsk,
                    Reason = s.Reason ?? "",
                    Status = status,
                    StrategyItemKind = StrategyKind.System,
                    CreatedAt = s.CreatedAt,
                    ExpiryAt = s.ExpiryAt
                };

                // Items without slot JSON keep the empty slot collections StrategyItem starts
                // with.
                if (!string.IsNullOrEmpty(s.SlotsJson))
                {
                    DeserializeSlotsInto(item, s.SlotsJson);
                }

                result.Add(item);
            }
        }
        catch (Exception)
        {
        }
        return result;
    }

    /// <summary>특정 버전의 슬롯 스냅샷을 로드하여 item에 적용.</summary>
    public async Task<bool> LoadVersionSlotsAsync(StrategyItem item, int version)
    {
        try
        {
            // A null answer returns false and leaves the item's slots untouched.
            var slotsJson = await StrategyApiService.GetVersionSlotsAsync(item.StrategyId, version);
            if (slotsJson == null) return false;
            DeserializeSlotsInto(item, slotsJson);
            // Raised after all five collections are replaced, so listeners read the finished
            // state.
            item.NotifySlotSummaryChanged();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>특정 버전의 변경 요약 조회.</summary>
    public async Task<string?> GetChangeSummaryAsync(string strategyId, int version)
    {
        try
        {
            // Any exception becomes null, the same result as a version with no summary.
            return await StrategyApiService.GetVersionSummaryAsync(strategyId, version);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ─── 슬롯 직렬화 헬퍼 ───

    private static string SerializeSlots(StrategyItem item)
    {
        // ToList copies the current contents, so later edits to the item do not change this
        // snapshot.
        var snapshot = new SlotsSnapshot
        {
            BuySlots = item.BuySlots.ToList(),
            StopLossSlots = item.StopLossSlots.ToList(),
            TakeProfitSlots = item.TakeProfitSlots.ToList(),
            SellUpSlots = item.SellUpSlots.ToList(),
            SellDnSlots = item.SellDnSlots.ToList()
        };
        // SlotJsonOptions writes enums as their names; DeserializeSlotsInto reads with the same
        // options.
        return System.Text.Json.JsonSerializer.Serialize(snapshot, SlotJsonOptions);
    }

    private static void DeserializeSlotsInto(StrategyItem item, string json)
    {
        // Invalid JSON throws here; each caller's own try/catch decides what happens next.
        var snapshot = System.Text.Json.JsonSerializer.Deserialize<SlotsSnapshot>(json, SlotJsonOptions);
        // A literal JSON null leaves every slot collection as it was.
        if (snapshot == null) return;

        // A list written as an explicit JSON null clears that collection, while a missing property
        // gives an empty list from the SlotsSnapshot defaults.
        ReplaceSlots(item.BuySlots, snapshot.BuySlots);
        ReplaceSlots(item.StopLossSlots, snapshot.StopLossSlots);
        ReplaceSlots(item.TakeProfitSlots, snapshot.TakeProfitSlots);
        ReplaceSlots(item.SellUpSlots, snapshot.SellUpSlots);
        ReplaceSlots(item.SellDnSlots, snapshot.SellDnSlots);
    }

    private static void ReplaceSlots(ObservableCollection<PriceSlot> target, List<PriceSlot>? source)
    {
        // ToDictionary needs Index values in the target to be unique; a duplicate Index throws
        // before anything is cleared.
        var prevBySlotIndex = target.ToDictionary(s => s.Index);
        // The same ObservableCollection instances are cleared and refilled, so bound views keep
        // their source and see a reset followed by adds.
        target.Clear();
        if (source == null) return;
        foreach (var s in source)
        {
            // AlertFiredAt carries over only when the index and the price both match. Example:
            // slot 2 fired at 10000; a new slot 2 at 10000 keeps the time, and at 10500 it keeps
            // whatever was deserialized.
            if (prevBySlotIndex.TryGetValue(s.Index, out var prev) && prev.Price == s.Price)
                s.AlertFiredAt = prev.AlertFiredAt;
            target.Add(s);
        }
    }

    /// <summary>
    /// Case-insensitive matching lets the snapshot read property names in either camelCase or
    /// PascalCase.
    /// </summary>
    private static readonly JsonSerializerOptions SlotJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // ─── 스냅샷 내부 클래스 ───

    private class ServerStrategyRow
    {
        public string Id { get; set; } = "";
        public int Version { get; set; }
        public string StockCode { get; set; } = "";
        public string StockName { get; set; } = "";
        public string Market { get; set; } = "";
        public string Kind { get; set; } = "";
        public string BidAsk { get; set; } = "";
        public string Reason { get; set; } = "";
        /// <summary>
        /// Status is plain text; only "Withdrawn" is checked against it, and push rows always carry
        /// "Published".
        /// </summary>
        public string Status { get; set; } = "";
        /// <summary>
        /// Push rows get these dates from ParseUtc, which substitutes the current UTC time for a
        /// missing or unparsable value; API rows keep the values the API returned.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiryAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Null or empty means that no slot data is loaded for the row.
        /// </summary>
        public string? SlotsJson { get; set; }
    }

    private class SlotsSnapshot
    {
        /// <summary>
        /// Default empty lists mean a property missing from the JSON gives an empty collection, not
        /// null.
        /// </summary>
        public List<PriceSlot> BuySlots { get; set; } = new();
        public List<PriceSlot> StopLossSlots { get; set; } = new();
        public List<PriceSlot> TakeProfitSlots { get; set; } = new();
        public List<PriceSlot> SellUpSlots { get; set; } = new();
        public List<PriceSlot> SellDnSlots { get; set; } = new();
    }

    // ─── 날짜 헬퍼 ───

    private static DateTime ParseUtc(string? s) =>
        DateTime.TryParse(s, null, DateTimeStyles.AdjustToUniversal, out var dt) ? dt : DateTime.UtcNow;

    // ─── 변환 헬퍼 ───

    private static StrategyItem RowToStrategyItem(ServerStrategyRow row)
    {
        // An unparsed Market leaves the enum's default value, unlike BidAsk, which falls back to
        // NewAsk.
        Enum.TryParse<MarketType>(row.Market, out var market);
        // BidAsk text that fails to parse falls back to NewAsk.
        if (!Enum.TryParse<StrategyBidAsk>(row.BidAsk, out var bidAsk)) bidAsk = StrategyBidAsk.NewAsk;
        // Version and ServerVersion both start from the row's version, and Status is always
        // Published whatever the row's status text is.
        var item = new StrategyItem
        {
            StrategyId = row.Id,
            StockCode = row.StockCode,
            StockName = row.StockName,
            Market = market,
            Kind = row.Kind,
            BidAsk = bidAsk,
            Reason = row.Reason,
            Status = StrategyStatus.Published,
            StrategyItemKind = StrategyKind.System,
            CreatedAt = row.CreatedAt,
            ExpiryAt = row.ExpiryAt,
            Version = row.Version,
            ServerVersion = row.Version
        };

        // Slot JSON is optional; a row without it keeps empty slot collections.
        if (!string.IsNullOrEmpty(row.SlotsJson))
        {
            DeserializeSlotsInto(item, row.SlotsJson);
        }

        return item;
    }

    // ─── Dispose ───

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // After this, pushed messages no longer reach this instance; the push service itself is
        // not disposed here.
        _tcpPushService.MessageReceived -= HandleTcpMessage;
        GC.SuppressFinalize(this);
    }
}
