/*
 * Persists strategy items, strategy executions, order logs and several settings objects as
 * indented JSON files in one per-user data folder, through static members only. Every save goes
 * through WriteFileAtomic, which serializes to a .tmp file and then moves it over the target, and
 * every load goes through ReadFile, which yields default when the file is absent. On save,
 * strategy items and executions are split by Market into domestic and overseas files. On load,
 * each entry's Market is re-derived from its stock code before the entry is placed into
 * StrategyContext's shared collections. Each file group has its own static lock object, and apart
 * from GetOrCreateClientId every I/O failure is caught, so callers get silence, an empty list,
 * null or a fresh object instead of an exception.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using HtsClient.Globals;
using HtsClient.Models;
using HtsClient.Models.Watchlist;
using HtsClient.Models.Strategy;

namespace HtsClient.Services
{
    /// <summary>
    /// 프로그램별 조건 전용 파일 저장/로딩 (자체 투자전략 + 조건검색).
    ///
    /// 파일 구조:
    ///   domestic_strategies.json       — 국내 조건검색 항목
    ///   overseas_strategies.json       — 해외 조건검색 항목
    ///   domestic_self_strategies.json  — 국내 자체 투자전략
    ///   overseas_self_strategies.json  — 해외 자체 투자전략
    ///   domestic_executions.json       — 국내 유니버스 실행 내역
    ///   overseas_executions.json       — 해외 유니버스 실행 내역
    /// </summary>
    public class StrategyStorageService
    {
        /// <summary>
        /// Resolves to a fixed three-level subfolder under the current user's local application
        /// data folder. It is computed once per process, and every file name below is combined with
        /// it.
        /// </summary>
        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelriTix", "RenlaTix", "data");

        /// <summary>
        /// Shared by every read and write. Enums are stored as their names, and property names
        /// match regardless of case. Populate makes deserialization fill property values that
        /// already exist on a newly constructed object, such as collections created with it,
        /// instead of replacing them.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented                = true,
            PropertyNameCaseInsensitive  = true,
            Converters                   = { new JsonStringEnumConverter() },
            PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        };

        /// <summary>
        /// One lock per file group, static so every caller in the process shares it. A lock only
        /// orders the methods that take it and has no effect across processes.
        /// </summary>
        private static readonly object _executionsLock     = new();
        private static readonly object _orderLogsLock      = new();
        private static readonly object _portfolioLock      = new();
        private static readonly object _loginLock          = new();
        private static readonly object _selfStrategiesLock = new();
        private static readonly object _strategiesLock     = new();
        private static readonly object _watchlistLock      = new();
        private static readonly object _mobileLock         = new();

        /// <summary>
        /// These names are relative to DataDir. While a .json file is being saved, it also gets a
        /// sibling with ".tmp" appended.
        /// </summary>
        private const string DomesticSelfStrategiesFile = "domestic_self_strategies.json";
        private const string OverseasSelfStrategiesFile = "overseas_self_strategies.json";
        private const string DomesticStrategiesFile     = "domestic_strategies.json";
        private const string OverseasStrategiesFile     = "overseas_strategies.json";
        private const string DomesticExecutionsFile     = "domestic_executions.json";
        private const string OverseasExecutionsFile     = "overseas_executions.json";
        private const string OrderLogsFile              = "strategy_order_logs.json";
        private const string PortfolioFile              = "portfolio_settings.json";
        private const string LoginFile                  = "login_settings.json";
        private const string WatchlistFile              = "watchlist.json";
        private const string MobileSettingsFile         = "mobile_settings.json";
        private const string ClientIdFile               = "client_id.txt";

        private static void EnsureDirectory()
        {
            // CreateDirectory does nothing when the folder already exists, which is why it can run
            // before every write.
            Directory.CreateDirectory(DataDir);
        }

        // ════════════════════════════════════════════════════════════════════
        //  조건검색 항목 — 국내/해외 분리
        // ════════════════════════════════════════════════════════════════════

        /// <summary>AllStrategies 전체를 국내/해외 파일로 분리 저장</summary>
        public static void SaveAllStrategies(IEnumerable<StrategyItem> strategies)
        {
            lock (_strategiesLock)
            {
                try
                {
                    // The input is enumerated once, and the four filters below all work on that
                    // same snapshot. For example, one System item with Market Overseas plus two
                    // non-System items with Market Domestic write 0, 1, 2 and 0 items to the
                    // domestic-screen, overseas-screen, domestic-self and overseas-self files.
                    var all            = strategies.ToList();
                    // 국내 조건검색 (SCREEN + Domestic)
                    var domesticScreen = all.Where(s =>
                        s.StrategyItemKind == StrategyKind.System &&
                        s.Market != MarketType.Overseas).ToList();
                    // 해외 조건검색 (SCREEN + Overseas)
                    var overseasScreen = all.Where(s =>
                        s.StrategyItemKind == StrategyKind.System &&
                        s.Market == MarketType.Overseas).ToList();
                    // 국내 자체 전략 (CUSTOM + Domestic)
                    var domesticSelf   = all.Where(s =>
                        s.StrategyItemKind != StrategyKind.System &&
                        s.Market != MarketType.Overseas).ToList();
                    // 해외 자체 전략 (CUSTOM + Overseas)
                    var overseasSelf   = all.Where(s =>
                        s.StrategyItemKind != StrategyKind.System &&
                        s.Market == MarketType.Overseas).ToList();
                    // The four files are replaced one after another. If a later write throws, the
                    // earlier files already hold the new lists and the rest keep their old
                    // contents. An empty list still writes a file containing [].
                    WriteFileAtomic(DomesticStrategiesFile, domesticScreen);
                    WriteFileAtomic(OverseasStrategiesFile, overseasScreen);
                    WriteFileAtomic(DomesticSelfStrategiesFile, domesticSelf);
                    WriteFileAtomic(OverseasSelfStrategiesFile, overseasSelf);
                }
                catch (Exception)
                {
                    // 파일 I/O 오류는 무시
                }
            }
        }

        /// <summary>국내/해외 조건검색 파일에서 모두 로드 → StrategyContext.AllStrategies</summary>
        public static void LoadAllStrategies()
        {
            lock (_strategiesLock)
            {
                try
                {
                    // Only the two condition-search files are read here, and self strategies are
                    // loaded by LoadAllSelfStrategies. Both files are parsed before anything is
                    // added, so a parse error in either one adds nothing.
                    var domestic = ReadFile<List<StrategyItem>>(DomesticStrategiesFile) ?? [];
                    var overseas = ReadFile<List<StrategyItem>>(OverseasStrategiesFile) ?? [];
                    // Items are appended to whatever AllStrategies already holds. Nothing is
                    // cleared first, unlike in the self-strategy and execution loaders.
                    foreach (var item in domestic.Concat(overseas))
                    {
                        EnsureMarket(item);
                        StrategyContext.AllStrategies.Add(item);
                    }
                }
                catch (Exception)
                {
                    // 파일 I/O 오류는 무시
                }
            }
        }

        // ─── 자체 투자전략 저장/로딩 ─────────────────────────────────────

        /// <summary>국내 + 해외 자체전략 전체를 별도 파일에 저장</summary>
        public static void SaveAllSelfStrategies()
        {
            // Each half takes the self-strategy lock on its own and catches its own errors, so the
            // overseas save still runs when the domestic one fails.
            SaveDomesticSelfStrategies();
            SaveOverseasSelfStrategies();
        }

        /// <summary>AllStrategies 중 국내 자체전략만 파일에 저장</summary>
        public static void SaveDomesticSelfStrategies()
        {
            lock (_selfStrategiesLock)
            {
                try
                {
                    // The source is the shared AllStrategies collection, not
                    // DomesticSelfStrategies. It keeps every non-System item whose Market is
                    // anything other than Overseas.
                    var domestic = StrategyContext.AllStrategies
                        .Where(s => s.StrategyItemKind != StrategyKind.System
                                 && s.Market != MarketType.Overseas)
                        .ToList();
                    WriteFileAtomic(DomesticSelfStrategiesFile, domestic);
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        /// <summary>AllStrategies 중 해외 자체전략만 파일에 저장</summary>
        public static void SaveOverseasSelfStrategies()
        {
            lock (_selfStrategiesLock)
            {
                try
                {
                    var overseas = StrategyContext.AllStrategies
                        .Where(s => s.StrategyItemKind != StrategyKind.System
                                 && s.Market == MarketType.Overseas)
                        .ToList();
                    WriteFileAtomic(OverseasSelfStrategiesFile, overseas);
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        public static void SaveSelfStrategies(IEnumerable<StrategyItem> strategies)
        {
            lock (_selfStrategiesLock)
            {
                try
                {
                    var all       = strategies.ToList();
                    // Unlike SaveAllStrategies, no StrategyItemKind filter is applied here. Every
                    // item passed in is written to a self-strategy file, split only by Market.
                    var domestic  = all.Where(s => s.Market != MarketType.Overseas).ToList();
                    var overseas  = all.Where(s => s.Market == MarketType.Overseas).ToList();
                    WriteFileAtomic(DomesticSelfStrategiesFile, domestic);
                    WriteFileAtomic(OverseasSelfStrategiesFile, overseas);
                }
                catch (Exception) { /* 파일 I/O 오류는 무시 */ }
            }
        }

        public static void LoadAllSelfStrategies()
        {
            lock (_selfStrategiesLock)
            {
                try
                {
                    // Both files are parsed before the collections are cleared. A missing file
                    // yields an empty list, while a malformed one throws here and leaves both
                    // collections as they were.
                    var domestic = ReadFile<List<StrategyItem>>(DomesticSelfStrategiesFile) ?? [];
                    var overseas = ReadFile<List<StrategyItem>>(OverseasSelfStrategiesFile) ?? [];
                    StrategyContext.DomesticSelfStrategies.Clear();
                    StrategyContext.OverseasSelfStrategies.Clear();
                    // The target collection is chosen by the file an item came from. EnsureMarket
                    // may change the item's Market, but the item still stays in that collection.
                    foreach (var item in domestic)
                    {
                        EnsureMarket(item);
                        StrategyContext.DomesticSelfStrategies.Add(item);
                    }
                    foreach (var item in overseas)
                    {
                        EnsureMarket(item);
                        StrategyContext.OverseasSelfStrategies.Add(item);
                    }
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        // 종목코드 기반 시장 자동 보정 (잘못된 값 로딩 시에도 올바른 시장으로 분류)
        private static void EnsureMarket(StrategyItem item)
        {
            // The stock code decides the market. An overseas code forces Market to Overseas, and a
            // non-overseas code marked Overseas is reset to Domestic. A non-overseas code with any
            // other Market keeps its value.
            bool isOverseas           = Helpers.MarketHelper.IsOverseas(item.StockCode);
            if (isOverseas && item.Market != MarketType.Overseas) item.Market = MarketType.Overseas;
            else if (!isOverseas && item.Market == MarketType.Overseas) item.Market = MarketType.Domestic;
        }

        // 종목코드 기반 시장 자동 보정 (잘못된 값 로딩 시에도 올바른 시장으로 분류)
        static void EnsureExecMarket(StrategyExecution exec)
        {
            // The same correction rule as EnsureMarket, applied to an execution's StockCode.
            bool isOverseas = Helpers.MarketHelper.IsOverseas(exec.StockCode);
            if (isOverseas && exec.Market != MarketType.Overseas) exec.Market = MarketType.Overseas;
            else if (!isOverseas && exec.Market == MarketType.Overseas) exec.Market = MarketType.Domestic;
        }

        /// <summary>하위 호환 — 국내+해외 자체전략 합산 로드</summary>
        public static List<StrategyItem> LoadSelfStrategies()
        {
            // The shared collections are refilled from the files, so repeated calls return the
            // stored items once. For example, two calls with 3 stored items return 3.
            LoadAllSelfStrategies();
            // The result is a new list with domestic items first. Changing the list does not touch
            // the shared collections, but the items in it are the same objects.
            return [.. StrategyContext.DomesticSelfStrategies, .. StrategyContext.OverseasSelfStrategies];
        }

        // ════════════════════════════════════════════════════════════════════
        //  유니버스 실행 내역 — 국내/해외 분리
        // ════════════════════════════════════════════════════════════════════

        /// <summary>국내 실행 내역을 파일에 저장</summary>
        public static void SaveDomesticExecutions()
        {
            lock (_executionsLock)
            {
                try
                {
                    // The collection is copied before serializing, so the JSON is built from one
                    // fixed snapshot.
                    var list = StrategyContext.DomesticExecutions.ToList();
                    WriteFileAtomic(DomesticExecutionsFile, list);
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        /// <summary>해외 실행 내역을 별도 파일에 저장</summary>
        public static void SaveOverseasExecutions()
        {
            lock (_executionsLock)
            {
                try
                {
                    var list = StrategyContext.OverseasExecutions.ToList();
                    WriteFileAtomic(OverseasExecutionsFile, list);
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        /// <summary>국내+해외 실행 내역 모두 저장</summary>
        public static void SaveAllExecutions()
        {
            // Each call locks separately, so other execution saves or loads can run between the
            // two.
            SaveDomesticExecutions();
            SaveOverseasExecutions();
        }

        /// <summary>하위 호환 — 전달된 목록을 Market 기준으로 분류해 저장</summary>
        public static void SaveExecutions(IEnumerable<StrategyExecution> executions)
        {
            lock (_executionsLock)
            {
                try
                {
                    var all      = executions.ToList();
                    // Any Market other than Overseas counts as domestic. An empty input writes []
                    // to both files.
                    var domestic = all.Where(e => e.Market != MarketType.Overseas).ToList();
                    var overseas = all.Where(e => e.Market == MarketType.Overseas).ToList();
                    WriteFileAtomic(DomesticExecutionsFile, domestic);
                    WriteFileAtomic(OverseasExecutionsFile, overseas);
                }
                catch (Exception) { /* 파일 I/O 오류는 무시 */ }
            }
        }

        /// <summary>국내/해외 실행 내역 파일에서 로드 → 각 컬렉션에 추가</summary>
        public static void LoadAllExecutions()
        {
            lock (_executionsLock)
            {
                try
                {
                    // Because both files are read before Clear, a parse error leaves both
                    // execution collections untouched.
                    var domestic = ReadFile<List<StrategyExecution>>(DomesticExecutionsFile) ?? [];
                    var overseas = ReadFile<List<StrategyExecution>>(OverseasExecutionsFile) ?? [];
                    StrategyContext.DomesticExecutions.Clear();
                    StrategyContext.OverseasExecutions.Clear();
                    // As with self strategies, placement follows the source file even when
                    // EnsureExecMarket changes Market.
                    foreach (var exec in domestic)
                    {
                        EnsureExecMarket(exec);
                        StrategyContext.DomesticExecutions.Add(exec);
                    }
                    foreach (var exec in overseas)
                    {
                        EnsureExecMarket(exec);
                        StrategyContext.OverseasExecutions.Add(exec);
                    }
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        /// <summary>하위 호환 — 국내+해외 합산 실행 내역 로드</summary>
        public static List<StrategyExecution> LoadExecutions()
        {
            // Like LoadSelfStrategies, each call refills the shared collections, so a second call
            // returns every stored execution once.
            LoadAllExecutions();
            return [.. StrategyContext.DomesticExecutions, .. StrategyContext.OverseasExecutions];
        }

        // ════════════════════════════════════════════════════════════════════
        //  전략 복제
        // ════════════════════════════════════════════════════════════════════

        /// <summary>전략 항목과 모든 슬롯을 깊은 복사</summary>
        public static StrategyItem CloneStrategy(StrategyItem source)
        {
            // Each slot is rebuilt field by field as a new PriceSlot and appended to dst. Entries
            // already in dst are kept.
            static void CopySlots(IEnumerable<PriceSlot> src, ObservableCollection<PriceSlot> dst)
            {
                foreach (var slot in src)
                {
                    dst.Add(new PriceSlot
                    {
                        Index        = slot.Index,
                        IsMarket     = slot.IsMarket,
                        Price        = slot.Price,
                        Status       = slot.Status,
                        AlertFiredAt = slot.AlertFiredAt,
                        IsLocked     = slot.IsLocked,
                    });
                }
            }

            // The clone keeps the source's StrategyId and CreatedAt. Properties not listed here
            // take whatever a new StrategyItem starts with.
            var clone = new StrategyItem
            {
                StrategyId       = source.StrategyId,
                CreatedAt        = source.CreatedAt,
                ExpiryAt         = source.ExpiryAt,
                StockName        = source.StockName,
                StockCode        = source.StockCode,
                Kind             = source.Kind,
                Reason           = source.Reason,
                CurrentPrice     = source.CurrentPrice,
                Rate             = source.Rate,
                BidAsk           = source.BidAsk,
                Status           = source.Status,
                SubscribedAt     = source.SubscribedAt,
                StrategyItemKind = source.StrategyItemKind,
                Market           = source.Market,
            };
            // These calls Add to the clone's slot collections, so a new StrategyItem must already
            // have them created. Because every slot is copied, editing a slot of the clone leaves
            // the source's slot unchanged.
            CopySlots(source.BuySlots, clone.BuySlots);
            CopySlots(source.StopLossSlots, clone.StopLossSlots);
            CopySlots(source.TakeProfitSlots, clone.TakeProfitSlots);
            CopySlots(source.SellUpSlots, clone.SellUpSlots);
            CopySlots(source.SellDnSlots, clone.SellDnSlots);
            return clone;
        }

        // ════════════════════════════════════════════════════════════════════
        //  주문 로그 / 포트폴리오 / 로그인 / 관심종목
        // ════════════════════════════════════════════════════════════════════

        /// <summary>주문 로그 한 건을 파일에 추가</summary>
        public static void AppendOrderLog(StrategyOrderLog log)
        {
            lock (_orderLogsLock)
            {
                try
                {
                    // Each append reads the whole log file, adds one entry and rewrites the file,
                    // so the cost grows with the length of the log. If the existing file cannot be
                    // parsed, the exception is caught, the new entry is dropped and the old file
                    // stays as it was.
                    var logs = ReadFile<List<StrategyOrderLog>>(OrderLogsFile) ?? [];
                    logs.Add(log);
                    WriteFileAtomic(OrderLogsFile, logs);
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        public static List<StrategyOrderLog> LoadOrderLogs()
        {
            lock (_orderLogsLock)
            {
                try
                {
                    // A missing file and a malformed file both give an empty list.
                    return ReadFile<List<StrategyOrderLog>>(OrderLogsFile) ?? [];
                }
                catch (Exception) { return []; }
            }
        }

        public static void SavePortfolioSettings(PortfolioSettings settings)
        {
            lock (_portfolioLock)
            {
                try
                {
                    WriteFileAtomic(PortfolioFile, settings);
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        public static PortfolioSettings? LoadPortfolioSettings()
        {
            lock (_portfolioLock)
            {
                try
                {
                    // Returns null when the file is absent and also when it cannot be read or
                    // parsed, so callers cannot tell these cases apart.
                    return ReadFile<PortfolioSettings>(PortfolioFile);
                }
                catch (Exception) { return null; }
            }
        }

        public static void SaveLoginSettings(LoginSettings settings)
        {
            lock (_loginLock)
            {
                try
                {
                    // Written through the same tmp-then-move JSON path as every other settings
                    // file.
                    WriteFileAtomic(LoginFile, settings);
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        public static LoginSettings? LoadLoginSettings()
        {
            lock (_loginLock)
            {
                try
                {
                    // Returns null on a missing or unreadable file, as with portfolio settings.
                    return ReadFile<LoginSettings>(LoginFile);
                }
                catch (Exception) { return null; }
            }
        }

        public static void SaveWatchlist(IEnumerable<WatchlistCode> items)
        {
            lock (_watchlistLock)
            {
                try
                {
                    // ToList runs inside the lock, so a lazy sequence is enumerated once before
                    // serialization.
                    WriteFileAtomic(WatchlistFile, items.ToList());
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        public static List<WatchlistCode> LoadWatchlist()
        {
            lock (_watchlistLock)
            {
                try
                {
                    // A missing or malformed file gives an empty list.
                    return ReadFile<List<WatchlistCode>>(WatchlistFile) ?? [];
                }
                catch (Exception) { return []; }
            }
        }

        // ════════════════════════════════════════════════════════════════════
        //  파일 입출력
        // ════════════════════════════════════════════════════════════════════

        /// <summary>임시 파일에 쓴 뒤 교체하여 원자적으로 저장</summary>
        private static void WriteFileAtomic<T>(string fileName, T data)
        {
            EnsureDirectory();
            var path    = Path.Combine(DataDir, fileName);
            var tmpPath = path + ".tmp";
            // The JSON is produced before anything touches disk, so a serialization error leaves
            // both the target and the .tmp file unchanged.
            var json    = JsonSerializer.Serialize(data, JsonOptions);
            // If this write fails, the target is untouched. A partial .tmp file may be left
            // behind, and the next save of the same file overwrites it.
            File.WriteAllText(tmpPath, json);
            // overwrite: true replaces an existing target. The target changes only once the
            // complete JSON is in the .tmp file.
            File.Move(tmpPath, path, true);
        }

        private static T? ReadFile<T>(string fileName)
        {
            var path = Path.Combine(DataDir, fileName);
            // A missing file returns default, which is null for the reference types used here.
            // Read and parse errors do throw and are left to the callers' catch blocks. A file
            // holding the JSON literal null also yields null.
            if (!File.Exists(path)) return default;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
        }

        // ════════════════════════════════════════════════════════════════════
        //  모바일 설정 / 클라이언트 ID
        // ════════════════════════════════════════════════════════════════════

        public static MobileSettings LoadMobileSettings()
        {
            lock (_mobileLock)
            {
                try
                {
                    // Never returns null. A missing, null or unreadable file gives a new
                    // MobileSettings with its initial values.
                    return ReadFile<MobileSettings>(MobileSettingsFile) ?? new MobileSettings();
                }
                catch (Exception) { return new MobileSettings(); }
            }
        }

        public static void SaveMobileSettings(MobileSettings settings)
        {
            lock (_mobileLock)
            {
                try
                {
                    WriteFileAtomic(MobileSettingsFile, settings);
                }
                catch (Exception) { /* 파일 I/O 오류 무시 */ }
            }
        }

        /// <summary>저장된 클라이언트 ID(GUID)를 반환하고, 없거나 잘못되었으면 새로 생성해 저장</summary>
        public static string GetOrCreateClientId()
        {
            // Unlike the other members, this takes no lock and catches nothing, so I/O errors
            // reach the caller.
            var path = Path.Combine(DataDir, ClientIdFile);
            if (File.Exists(path))
            {
                // Trim removes surrounding whitespace and a trailing newline before parsing. The
                // trimmed text is returned in whatever GUID format it was stored in.
                var existing = File.ReadAllText(path).Trim();
                if (Guid.TryParse(existing, out _)) return existing;
            }
            // Reached when the file is absent or its content does not parse as a GUID. The new ID,
            // in the default hyphenated form, overwrites the file directly without the .tmp step.
            var id = Guid.NewGuid().ToString();
            // This method skips WriteFileAtomic, which is what normally creates DataDir, so the
            // folder is created here.
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(path, id);
            return id;
        }
    }
}
