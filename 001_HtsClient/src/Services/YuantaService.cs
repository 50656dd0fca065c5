/*
 * Wraps the Yuanta COM API behind one lock. Each query fills an input block and sends a TR through
 * Request, which stores a reader under the returned request id. OnReceiveData later removes that
 * reader, runs it under the lock to copy fields out of the COM receive buffer, and posts the
 * action it returns to the UI thread. Real-time prices, quotes and order notices follow the same
 * read-then-deliver split in OnReceiveRealData, routed by auto id to per-code callback tables. A
 * public call's return value only says whether the COM layer accepted the request. The data itself
 * arrives later through callbacks, events and the shared contexts.
 */
using HtsClient.Enums;
using HtsClient.Globals;
using HtsClient.Helpers;
using HtsClient.Models;
using HtsClient.Models.Account;
using HtsClient.Models.Chart;
using HtsClient.Models.Hoga;
using HtsClient.Models.Order;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using YuantaCOMLib;

namespace HtsClient.Services;

/// <summary>
/// 유안타증권 API 서비스. COM 객체(YuantaAPI)를 만들어 RealComApi(IComApi)로 호출하고, 요청의 응답(ReceiveData)과
/// 실시간 데이터(ReceiveRealData) 이벤트를 받아 AccountContext/StockContext 와 호출자의 콜백에 전달한다.
/// 응답과 콜백은 UI(Dispatcher) 스레드에서 전달한다 (Dispatcher 가 없으면 받은 스레드에서 바로).
/// </summary>
public class YuantaService
{
    // YOA_GetCodeCount / YOA_GetCodeInfoByIndex 시장 구분
    public const int MARKET_TYPE_INTERNAL = 0;
    /// <summary>
    /// GetStockList compares against this value to set IsOverseas and to decide which half of
    /// StockContext.StockItems it replaces.
    /// </summary>
    public const int MARKET_TYPE_GLOBAL_STOCK = 1;

    // YOA_Initial 접속 서버
    private const string SERVER_REAL = "real";
    /// <summary>
    /// Login passes this name when isMock is true and SERVER_REAL otherwise.
    /// </summary>
    private const string SERVER_SIMUL = "simul";

    // 조회/주문 TR, 실시간 ID
    private const string TR_PWCHECK = "PWCHECK", TR_APPAAA = "APPAAA", TR_BALANCE = "BALANCE", TR_NOCHEGYOL = "NOCHEGYOL",
        TR_CHEGYOL = "CHEGYOL", TR_ORDER = "ORDER", TR_PRICE = "PRICE", TR_HOGA = "HOGA", TR_CHART = "CHART";
    /// <summary>
    /// OnReceiveRealData switches on these ids, and Regist uses them to register and unregister
    /// real-time feeds.
    /// </summary>
    private const string AUTO_PRICE = "RT_PRICE", AUTO_HOGA = "RT_HOGA", AUTO_ORDER = "RT_ORDER";
    /// <summary>
    /// This number is sent as the "count" input of every chart request.
    /// </summary>
    private const int CHART_COUNT = 200;

    // WPF 가 없는 환경(테스트)에서는 Dispatcher 를 건드리지 않고 바로 실행
    private static readonly bool HasWpf = Type.GetType("System.Windows.Application, PresentationFramework") != null;

    /// <summary>
    /// The raw COM object is used only to hook its events in the constructor and to remove them in
    /// Shutdown. All other calls go through _com.
    /// </summary>
    private readonly YuantaAPI _api = new();
    private readonly IComApi _com;
    // COM 호출은 한 번에 하나씩 (입력 블록과 수신 데이터를 함께 쓰므로)
    private readonly object _comLock = new();
    // 요청 ID별 응답 처리: 수신 데이터를 읽고(잠금 안) 전달할 작업을 돌려준다
    private readonly Dictionary<int, Func<Action>> _pending = new();
    /// <summary>
    /// A key is present only while AUTO_PRICE is registered for that code. The first callback
    /// creates the entry, and removing the last callback deletes it.
    /// </summary>
    private readonly Dictionary<string, List<Action<string, StockPriceTickItem>>> _priceCallbacks = new();
    /// <summary>
    /// Holds one callback per code. The key's presence likewise means AUTO_HOGA is registered for
    /// that code.
    /// </summary>
    private readonly Dictionary<string, Action<string, (List<AskBidRowModel>, List<AskBidRowModel>, (double totalAsk, double totalBid, double totalAskChange, double totalBidChange, DateTime time))>> _hogaCallbacks = new();

    /// <summary>
    /// These events are raised from delivery actions, which RunOnUi runs on the Dispatcher thread.
    /// </summary>
    public event Action<OrderNotification>? OrderNotified;
    public event Action? AccountBalanceLoaded;
    public event Action? NoChegyolLoaded;
    public event Action? OverseasBalanceLoaded;
    public event Action? OverseasNoChegyolLoaded;
    public event Action? OverseasCashLoaded;

    /// <summary>국내 주문 경로 (경로를 지정하지 않은 주문에 사용).</summary>
    public MarketRoute DomesticRoute { get; private set; } = MarketRoute.KRX;

    /// <summary>
    /// The events are hooked here, so responses can arrive as soon as Login starts issuing calls.
    /// </summary>
    public YuantaService()
    {
        _com = new RealComApi(_api);
        _api.ReceiveData += OnReceiveData;
        _api.ReceiveRealData += OnReceiveRealData;
    }

    public void Shutdown()
    {
        // The handlers are detached first, so no new responses or ticks are processed while the
        // tables are cleared and the API is uninitialized.
        _api.ReceiveData -= OnReceiveData;
        _api.ReceiveRealData -= OnReceiveRealData;
        lock (_comLock)
        {
            // After this, OnReceiveData ignores any response whose request id was still
            // outstanding.
            _pending.Clear();
            _priceCallbacks.Clear();
            _hogaCallbacks.Clear();
            _com.YOA_UnInitial();
        }
    }

    public void SetDomesticRoute(MarketRoute route) => DomesticRoute = route;

    #region 로그인 / 계좌

    /// <summary>실서버 또는 모의투자 서버에 접속해 로그인. 인증서 로그인이면 인증서 비밀번호를 함께 보낸다.</summary>
    public Task<(bool, string)> Login(bool useCertificate, bool isMock, string id, string password, string certPassword)
    {
        lock (_comLock)
        {
            // The login call runs only if initialization returned zero or more. Otherwise the
            // initialization error code is passed to Result.
            int ret = _com.YOA_Initial(isMock ? SERVER_SIMUL : SERVER_REAL, AppContext.BaseDirectory);
            if (ret >= 0) ret = _com.YOA_Login(id, password, useCertificate ? certPassword : string.Empty);
            AppLogger.System($"[유안타] 로그인 {(isMock ? "(모의투자) " : "")}결과 {ret}");
            // The work is synchronous under the lock, and the result is only wrapped in a
            // completed task.
            return Task.FromResult(Result(ret));
        }
    }

    /// <summary>로그인한 아이디의 계좌 목록으로 AccountContext.Accounts 를 채운다.</summary>
    public Task LoadAccountList()
    {
        // Account numbers are collected under the COM lock, but the observable collection is
        // changed only inside RunOnUi.
        var accounts = new List<AccountInfo>();
        lock (_comLock)
        {
            int count = _com.YOA_GetAccountCount();
            for (int i = 0; i < count; i++)
                accounts.Add(new AccountInfo { AccountNumber = _com.YOA_GetAccount(i) });
        }
        RunOnUi(() =>
        {
            AccountContext.Accounts.Clear();
            foreach (var a in accounts) AccountContext.Accounts.Add(a);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The delivery action is empty, so success here only means the request was accepted (request
    /// id of zero or more).
    /// </summary>
    public (bool, string) ValidateAccountPassword(AccountInfo account) =>
        Request(TR_PWCHECK, AccountInput(account, "KRW"), () => () => { });

    /// <summary>시세 이용(VTS 대체서비스) 약정 확인.</summary>
    public (bool, string) IsSubscribeContents(string accountId) =>
        Request(TR_APPAAA, new() { ["accountno"] = accountId }, () => () => { });

    #endregion

    #region 종목 마스터

    /// <summary>국내(MARKET_TYPE_INTERNAL) 또는 해외(MARKET_TYPE_GLOBAL_STOCK) 종목 마스터로 StockContext 를 채운다.</summary>
    public bool GetStockList(int marketType)
    {
        // Column indexes of YOA_GetCodeInfoByIndex as used here: 0 code, 1 name, 2 market-type
        // number, 3 ETF flag ("1").
        bool overseas = marketType == MARKET_TYPE_GLOBAL_STOCK;
        var items = new List<StockItem>();
        lock (_comLock)
        {
            int count = _com.YOA_GetCodeCount(marketType);
            for (int i = 0; i < count; i++)
            {
                // A value that does not parse leaves jangType at 0, which is then neither KOSDAQ
                // nor 2.
                int.TryParse(_com.YOA_GetCodeInfoByIndex(marketType, 2, i), out int jangType);
                items.Add(new StockItem
                {
                    Code = _com.YOA_GetCodeInfoByIndex(marketType, 0, i),
                    Name = _com.YOA_GetCodeInfoByIndex(marketType, 1, i),
                    JangType = jangType,
                    IsOverseas = overseas,
                    IsKosdaq = jangType == 2,
                    IsKoreaEtf = !overseas && _com.YOA_GetCodeInfoByIndex(marketType, 3, i) == "1",
                });
            }
        }
        // When the master returns no codes, the existing list for that market is kept and false is
        // returned.
        if (items.Count == 0) return false;
        // Only entries of the same market are removed, so loading domestic codes keeps the
        // overseas codes and the other way round.
        StockContext.StockItems.RemoveAll(s => s.IsOverseas == overseas);
        StockContext.StockItems.AddRange(items);
        return true;
    }

    #endregion

    #region 잔고 / 미체결 / 체결

    /// <summary>
    /// nextReqId is passed unchanged to YOA_Request, with -1 by default.
    /// </summary>
    public (bool, string) LoadAccountBalance(AccountInfo account, int nextReqId = -1) =>
        Request(TR_BALANCE, AccountInput(account, "KRW"), () =>
        {
            // This reader runs under the lock on the receive thread. The lambda it returns runs
            // later on the UI thread and touches only the copied rows.
            var (deposit, orderable, rows) = ReadBalance();
            return () =>
            {
                var b = AccountContext.MyAccountBalance;
                ApplyHoldings(rows, overseas: false);
                b.dpo = deposit;
                // The D+2 deposit is set to the same deposit value read from OutBlock1.
                b.d2_dpo = deposit;
                b.OrderableCash = orderable;
                b.총평가금액 = rows.Sum(r => r.profitMoney);
                b.총평가손익 = rows.Sum(r => r.profit);
                double book = rows.Sum(r => r.useMoney);
                // Example: book cost 1,000,000 and evaluation profit 50,000 give 50,000 /
                // 1,000,000 × 100 = 5. A zero book cost gives 0 instead of dividing.
                b.총손익률 = book > 0 ? b.총평가손익 / book * 100 : 0;
                AccountBalanceLoaded?.Invoke();
            };
        }, nextReqId);

    /// <summary>해외 잔고와 달러 예수금. 잔고는 OverseasBalanceLoaded, 예수금은 OverseasCashLoaded 로 알린다.</summary>
    public (bool, string) LoadOverseasBalance(AccountInfo account, int nextReqId = -1) =>
        Request(TR_BALANCE, AccountInput(account, "USD"), () =>
        {
            // This uses the same BALANCE TR with currency "USD", and the results go to the Usd
            // fields instead of the won fields.
            var (deposit, orderable, rows) = ReadBalance();
            return () =>
            {
                var b = AccountContext.MyAccountBalance;
                ApplyHoldings(rows, overseas: true);
                b.UsdTotalEvalAmt = rows.Sum(r => r.profitMoney);
                b.UsdTotalBookAmt = rows.Sum(r => r.useMoney);
                b.UsdBal2 = deposit;
                b.UsdCashBalance = orderable;
                OverseasBalanceLoaded?.Invoke();
                OverseasCashLoaded?.Invoke();
            };
        }, nextReqId);

    public (bool, string) LoadAccountNotChegyol(AccountInfo account, int nextReqId = -1) =>
        LoadNotChegyol(account, overseas: false, nextReqId);

    public (bool, string) LoadOverseasNotChegyol(AccountInfo account, int nextReqId = -1) =>
        LoadNotChegyol(account, overseas: true, nextReqId);

    public (bool, string) LoadAccountTodayChegyol(AccountInfo account, int nextReqId = -1) =>
        LoadChegyol(account, overseas: false, nextReqId);

    public (bool, string) LoadOverseasChegyol(AccountInfo account, int nextReqId = -1) =>
        LoadChegyol(account, overseas: true, nextReqId);

    /// <summary>
    /// The currency input selects domestic ("KRW") or overseas ("USD") rows. The results then
    /// replace only that market's rows, chosen by MarketHelper.IsOverseas on each code.
    /// </summary>
    private (bool, string) LoadNotChegyol(AccountInfo account, bool overseas, int nextReqId) =>
        Request(TR_NOCHEGYOL, AccountInput(account, overseas ? "USD" : "KRW"), () =>
        {
            var rows = new List<NoChegyolBalance>();
            // Rows also sets OutBlock2 as the current block, so the following Str/Dbl/Lng calls
            // read row i of that block.
            for (int i = 0, n = Rows(TR_NOCHEGYOL, "OutBlock2"); i < n; i++)
                rows.Add(new NoChegyolBalance
                {
                    orderNo = Str("orderno", i),
                    code = Str("jongcode", i),
                    codename = Str("jongname", i),
                    bidask = (int)Lng("bidask", i),
                    orderPrice = Dbl("orderprice", i),
                    orderCount = Lng("orderqty", i),
                    micheCount = Lng("micheqty", i),
                });
            return () =>
            {
                Replace(AccountContext.NoChegyolBalance, r => r.code, rows, overseas);
                (overseas ? OverseasNoChegyolLoaded : NoChegyolLoaded)?.Invoke();
            };
        }, nextReqId);

    private (bool, string) LoadChegyol(AccountInfo account, bool overseas, int nextReqId) =>
        Request(TR_CHEGYOL, AccountInput(account, overseas ? "USD" : "KRW"), () =>
        {
            var rows = new List<ChegyolBalance>();
            for (int i = 0, n = Rows(TR_CHEGYOL, "OutBlock2"); i < n; i++)
                rows.Add(new ChegyolBalance { orderNo = Str("orderno", i), code = Str("jongcode", i) });
            // Only the order number and code are filled in for executed orders.
            return () => Replace(AccountContext.ChegyolBalance, r => r.code, rows, overseas);
        }, nextReqId);

    /// <summary>잔고 TR 응답: 예수금, 주문가능금액, 보유 종목 (평가금액/손익 계산 포함).</summary>
    private (double deposit, double orderable, List<MyBalance> rows) ReadBalance()
    {
        // OutBlock1 must be selected before reading the deposit fields, because the Rows call
        // below switches the current block to OutBlock2.
        _com.YOA_SetTRInfo(TR_BALANCE, "OutBlock1");
        double deposit = Dbl("deposit"), orderable = Dbl("orderable");
        var rows = new List<MyBalance>();
        for (int i = 0, n = Rows(TR_BALANCE, "OutBlock2"); i < n; i++)
        {
            var row = new MyBalance
            {
                code = Str("jongcode", i),
                codename = Str("jongname", i),
                hasCount = Lng("qty", i),
                avgPrice = Dbl("avgprice", i),
                close = Dbl("close", i),
                diff = Dbl("diff", i),
                rate = Dbl("rate", i),
            };
            // Example: average 10,000 × 10 shares = 100,000 cost. A close of 11,000 gives 110,000
            // evaluation, 10,000 profit, and a 10 percent rate.
            row.useMoney = row.avgPrice * row.hasCount;
            row.profitMoney = row.close * row.hasCount;
            row.profit = row.profitMoney - row.useMoney;
            row.profitRate = row.useMoney > 0 ? row.profit / row.useMoney * 100 : 0;
            rows.Add(row);
        }
        return (deposit, orderable, rows);
    }

    /// <summary>
    /// 해당 시장의 보유 종목을 갱신: 있던 행은 값만 바꾸고(화면이 단 전략 표시 등은 유지), 새 종목은 추가, 없어진 종목은 제거.
    /// </summary>
    private static void ApplyHoldings(List<MyBalance> rows, bool overseas)
    {
        var list = AccountContext.MyAccountBalance.MyBalances;
        // A holding is removed only if it belongs to the same market as this response and its code
        // is missing from the new rows. The list is copied first so removing items does not
        // disturb the enumeration.
        foreach (var gone in list.Where(b => MarketHelper.IsOverseas(b.code) == overseas && rows.All(r => r.code != b.code)).ToList())
            list.Remove(gone);
        foreach (var r in rows)
        {
            var b = list.FirstOrDefault(x => x.code == r.code);
            // Existing objects are updated field by field instead of replaced, so views bound to
            // them keep their extra state.
            if (b == null) { list.Add(r); continue; }
            b.codename = r.codename;
            b.hasCount = r.hasCount;
            b.avgPrice = r.avgPrice;
            b.close = r.close;
            b.diff = r.diff;
            b.rate = r.rate;
            b.useMoney = r.useMoney;
            b.profitMoney = r.profitMoney;
            b.profit = r.profit;
            b.profitRate = r.profitRate;
        }
    }

    /// <summary>목록에서 해당 시장의 행을 조회 결과로 바꾼다.</summary>
    private static void Replace<T>(IList<T> list, Func<T, string> code, List<T> rows, bool overseas)
    {
        // The matching rows are copied to a list before removal, and the new rows are then
        // appended in response order.
        foreach (var old in list.Where(x => MarketHelper.IsOverseas(code(x)) == overseas).ToList())
            list.Remove(old);
        foreach (var r in rows) list.Add(r);
    }

    #endregion

    #region 주문

    /// <summary>실시간 주문/체결 통보 등록. 통보는 OrderNotified 로 전달한다.</summary>
    public (bool, string) RegisterOrderNotification() => Regist(AUTO_ORDER, "accountno", string.Empty, true);

    /// <summary>
    /// Buy and sell both send modCan 1 with no original order number and differ only in the bidask
    /// value.
    /// </summary>
    public (bool, string) BuyStock(string stockCode, bool isMarket, double price, double quantity, string? route = null) =>
        SendOrder(1, stockCode, string.Empty, true, isMarket, price, quantity, route);

    public (bool, string) SellStock(string stockCode, bool isMarket, double price, double quantity, string? route = null) =>
        SendOrder(1, stockCode, string.Empty, false, isMarket, price, quantity, route);

    /// <summary>정정: 원주문 잔량 중 quantity 주를 새 가격으로 (0 이면 잔량 전부).</summary>
    public (bool, string) ReviseOrder(string stockCode, string orderNo, bool isMarket, double price, double quantity, string? route = null) =>
        SendOrder(2, stockCode, orderNo, false, isMarket, price, quantity, route);

    /// <summary>취소: 원주문 잔량 중 quantity 주 (0 이면 잔량 전부).</summary>
    public (bool, string) CancelOrder(string stockCode, string orderNo, double price, double quantity) =>
        SendOrder(3, stockCode, orderNo, false, false, price, quantity, null);

    /// <summary>modCan 1: 신규, 2: 정정, 3: 취소. 접수/체결 결과는 실시간 통보(OrderNotified)로 온다.</summary>
    private (bool, string) SendOrder(int modCan, string stockCode, string orgOrderNo, bool isBuy, bool isMarket, double price, double quantity, string? route)
    {
        // The first account flagged IsLogin is used, and its stored password goes into the input
        // block.
        var account = AccountContext.Accounts.FirstOrDefault(x => x.IsLogin);
        if (account == null) return (false, "로그인된 계좌가 없습니다.");
        var input = AccountInput(account, MarketHelper.IsOverseas(stockCode) ? "USD" : "KRW");
        input["jongcode"] = stockCode;
        input["modcan"] = modCan.ToString();
        input["orgorderno"] = orgOrderNo;
        // "2" marks a buy and "1" a sell, which matches OnReceiveRealData treating bidask 2 as
        // IsBuy.
        input["bidask"] = isBuy ? "2" : "1";
        input["market"] = isMarket ? "Y" : "N";
        // The invariant culture keeps '.' as the decimal separator whatever the Windows locale is.
        input["price"] = price.ToString(CultureInfo.InvariantCulture);
        input["qty"] = quantity.ToString(CultureInfo.InvariantCulture);
        // When the caller gives no route, the current DomesticRoute enum name is sent.
        input["route"] = route ?? DomesticRoute.ToString();
        var result = Request(TR_ORDER, input, () => () => { });
        AppLogger.Order($"[유안타] 주문 modcan={modCan} {stockCode} {(isBuy ? "매수" : "매도")} {(isMarket ? "시장가" : price.ToString())} × {quantity} 원주문={orgOrderNo} → {result.Item1} {result.Item2}");
        return result;
    }

    #endregion

    #region 시세 / 호가 / 차트

    /// <summary>현재가 조회. 응답이 콜백으로 전달된 뒤 완료된다.</summary>
    public Task<(bool success, string msg)> RequestStockPrice(string stockCode, int jangType, Action<string, StockPriceTickItem> callback) =>
        RequestAsync(TR_PRICE, new() { ["jongcode"] = stockCode }, () =>
        {
            // OutBlock1 is selected before ReadTick, which reads the fields from the current
            // block.
            _com.YOA_SetTRInfo(TR_PRICE, "OutBlock1");
            var tick = ReadTick();
            return () => callback(stockCode, tick());
        });

    /// <summary>실시간 체결가 등록. 한 종목에 여러 콜백을 둘 수 있고, 같은 콜백은 한 번만 등록된다.</summary>
    public Task<(bool success, string msg)> RequestRealTimePrice(string stockCode, Action<string, StockPriceTickItem> callback)
    {
        lock (_comLock)
        {
            // An existing entry means the feed is already registered, so only the callback is
            // added. Delegate equality makes a repeated callback a no-op.
            if (_priceCallbacks.TryGetValue(stockCode, out var list))
            {
                if (!list.Contains(callback)) list.Add(callback);
                return Task.FromResult((true, string.Empty));
            }
            // Regist takes the same lock again, which is allowed because Monitor locks are
            // reentrant on the same thread.
            var result = Regist(AUTO_PRICE, "jongcode", stockCode, true);
            // If registration fails, no entry is created, so a later call tries to register again.
            if (result.Item1) _priceCallbacks[stockCode] = [callback];
            return Task.FromResult(result);
        }
    }

    /// <summary>콜백 해제 (델리게이트가 같으면 같은 콜백). 마지막 콜백이 빠지면 실시간 등록도 해제한다.</summary>
    public void UnRegisterRealTimePrice(string stockCode, Action<string, StockPriceTickItem> callback)
    {
        lock (_comLock)
        {
            // The method returns early when the code is unknown, the callback was not in the list,
            // or other callbacks remain. Only removing the last callback unregisters the feed.
            if (!_priceCallbacks.TryGetValue(stockCode, out var list) || !list.Remove(callback) || list.Count > 0) return;
            _priceCallbacks.Remove(stockCode);
            Regist(AUTO_PRICE, "jongcode", stockCode, false);
        }
    }

    /// <summary>
    /// 호가 전체 조회: 매도/매수 10호가(둘 다 가격 오름차순, HogaViewModel 이 뒤집어 보여 준다), 최근 체결, 총잔량과 시각.
    /// </summary>
    public Task<(bool success, string msg)> RequestHoga(string stockCode, int jangType,
        Action<string, (List<AskBidRowModel> ask, List<AskBidRowModel> bid, List<TradeRowModel> trades, (double totalAsk, double totalBid, DateTime time) summary)> callback) =>
        RequestAsync(TR_HOGA, new() { ["jongcode"] = stockCode }, () =>
        {
            // Reads happen in block order: levels from OutBlock2, trades from OutBlock3, then
            // OutBlock1 is reselected for the totals, because each Rows call changes the current
            // block.
            var (ask, bid) = ReadHogaLevels(TR_HOGA);
            var trades = new List<TradeRowModel>();
            for (int i = 0, n = Rows(TR_HOGA, "OutBlock3"); i < n; i++)
                trades.Add(new TradeRowModel { Price = Dbl("price", i), Quantity = Dbl("qty", i), IsUp = Lng("isup", i) == 1 });
            _com.YOA_SetTRInfo(TR_HOGA, "OutBlock1");
            var summary = (Dbl("totalask"), Dbl("totalbid"), ParseTime(Str("time")));
            return () => callback(stockCode, (ask, bid, trades, summary));
        });

    /// <summary>실시간 호가 등록 (종목당 콜백 하나).</summary>
    public Task<(bool success, string msg)> RequestRealTimeHoga(string stockCode,
        Action<string, (List<AskBidRowModel> ask, List<AskBidRowModel> bid, (double totalAsk, double totalBid, double totalAskChange, double totalBidChange, DateTime time) summary)> callback)
    {
        lock (_comLock)
        {
            // For a code already registered, the callback is replaced without registering the feed
            // again.
            var result = _hogaCallbacks.ContainsKey(stockCode) ? (true, string.Empty) : Regist(AUTO_HOGA, "jongcode", stockCode, true);
            if (result.Item1) _hogaCallbacks[stockCode] = callback;
            return Task.FromResult(result);
        }
    }

    public void UnRegisterRealTimeHoga(string stockCode)
    {
        lock (_comLock)
        {
            // The feed is unregistered only if a callback was actually removed, so a second call
            // does nothing.
            if (_hogaCallbacks.Remove(stockCode)) Regist(AUTO_HOGA, "jongcode", stockCode, false);
        }
    }

    /// <summary>차트 봉 조회. timeFrame: 분 수("1", "5", ...) 또는 "D", "W", "M". 봉은 오래된 것부터.</summary>
    public Task<(bool success, string msg)> RequestChartData(StockItem stock, string timeFrame, Action<string, List<StockPriceTickItem>> callback) =>
        RequestAsync(TR_CHART, new() { ["jongcode"] = stock.Code, ["timeframe"] = timeFrame, ["count"] = CHART_COUNT.ToString() }, () =>
        {
            var bars = new List<StockPriceTickItem>();
            // Each bar's date ("yyyyMMdd") and time ("HHmmss") are joined and parsed exactly as
            // one timestamp.
            for (int i = 0, n = Rows(TR_CHART, "OutBlock2"); i < n; i++)
                bars.Add(new StockPriceTickItem
                {
                    DateTime = DateTime.ParseExact(Str("date", i) + Str("time", i), "yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                    Open = Dbl("open", i),
                    High = Dbl("high", i),
                    Low = Dbl("low", i),
                    Close = Dbl("close", i),
                    Volume = Dbl("volume", i),
                });
            return () => callback(stock.Code, bars);
        });

    #endregion

    #region 수신 이벤트

    private void OnReceiveData(int reqId, string trId)
    {
        Action deliver;
        lock (_comLock)
        {
            // Remove makes each request id deliver at most once. Ids that are unknown or were
            // cleared by Shutdown are ignored.
            if (!_pending.Remove(reqId, out var read)) return;
            // The reader must run inside the lock, because it reads the COM receive buffer that
            // other calls overwrite.
            deliver = read();
        }
        // Delivery happens outside the lock, so UI callbacks can make new requests without holding
        // the COM lock.
        RunOnUi(deliver);
    }

    private void OnReceiveRealData(string autoId)
    {
        Action? deliver = null;
        lock (_comLock)
        {
            _com.YOA_SetTRInfo(autoId, "OutBlock1");
            // The code is read once before the switch, and the AUTO_PRICE and AUTO_HOGA cases use
            // it to skip codes that have no registered callback.
            string code = Str("jongcode");
            switch (autoId)
            {
                case AUTO_ORDER:
                    var noti = new OrderNotification
                    {
                        AccountNo = Str("accountno"),
                        OrderNo = Lng("orderno"),
                        OrigOrderNo = Lng("orgorderno"),
                        ModCan = (int)Lng("modcan"),
                        StockCode = code,
                        StockName = Str("jongname"),
                        IsBuy = Lng("bidask") == 2,
                        OrderQty = Lng("orderqty"),
                        OrderPrice = Dbl("orderprice"),
                        CorQty = Lng("corqty"),
                        CheNo = Lng("cheno"),
                        ChePrice = Dbl("cheprice"),
                        CheQty = Lng("cheqty"),
                        CheSumQty = Lng("chesumqty"),
                    };
                    deliver = () => OrderNotified?.Invoke(noti);
                    break;
                // A tick for a code that has no entry produces no delivery action.
                case AUTO_PRICE when _priceCallbacks.ContainsKey(code):
                    var tick = ReadTick();
                    deliver = () =>
                    {
                        // 전달 시점에 등록된 콜백에만, 콜백마다 새 틱 객체로 (콜백이 틱을 고칠 수 있으므로)
                        List<Action<string, StockPriceTickItem>> callbacks;
                        // The callback list is looked up again and copied at delivery time.
                        // Callbacks removed in between are skipped, and a callback may unregister
                        // itself during the loop.
                        lock (_comLock) callbacks = _priceCallbacks.GetValueOrDefault(code)?.ToList() ?? [];
                        foreach (var cb in callbacks) cb(code, tick());
                    };
                    break;
                case AUTO_HOGA when _hogaCallbacks.ContainsKey(code):
                    // The totals are read from OutBlock1 before ReadHogaLevels switches the
                    // current block to OutBlock2.
                    var summary = (Dbl("totalask"), Dbl("totalbid"), Dbl("totalaskchange"), Dbl("totalbidchange"), ParseTime(Str("time")));
                    var (ask, bid) = ReadHogaLevels(AUTO_HOGA);
                    deliver = () =>
                    {
                        Action<string, (List<AskBidRowModel>, List<AskBidRowModel>, (double, double, double, double, DateTime))>? cb;
                        // The hoga callback is looked up at delivery time, so a code unregistered
                        // in between gets nothing.
                        lock (_comLock) cb = _hogaCallbacks.GetValueOrDefault(code);
                        cb?.Invoke(code, (ask, bid, summary));
                    };
                    break;
            }
        }
        if (deliver != null) RunOnUi(deliver);
    }

    #endregion

    #region COM 호출 도우미

    /// <summary>반환 코드: 0 이상이면 성공, 음수면 오류 코드.</summary>
    private (bool, string) Result(int ret) => (ret >= 0, _com.YOA_GetErrorMessage(Math.Min(ret, 0)));

    /// <summary>
    /// These are the account fields every account TR uses. The currency value chooses between won
    /// and dollar data.
    /// </summary>
    private static Dictionary<string, string> AccountInput(AccountInfo account, string currency) => new()
    {
        ["accountno"] = account.AccountNumber,
        ["password"] = account.AccountPassword,
        ["currency"] = currency,
    };

    /// <summary>
    /// TR 요청. 입력 블록을 채워 보내고, 응답이 오면 read 가 수신 데이터를 읽어 전달할 작업을 돌려준다.
    /// 거부된 요청은 바로 (false, 오류 메시지).
    /// </summary>
    private (bool, string) Request(string trId, Dictionary<string, string> input, Func<Action> read, int nextReqId = -1)
    {
        // Filling the input block and storing the reader happen under one lock, so a response
        // handled by OnReceiveData on another thread finds the reader already stored.
        lock (_comLock)
        {
            _com.YOA_SetTRInfo(trId, "InBlock1");
            // Every field is written to row 0 of InBlock1.
            foreach (var (name, value) in input) _com.YOA_SetFieldString(name, value, 0);
            int reqId = _com.YOA_Request(trId, true, nextReqId);
            if (reqId >= 0) _pending[reqId] = read;
            // Result maps a non-negative request id to success. Example: id 7 gives (true, message
            // for 0), and -2 gives (false, message for -2).
            return Result(reqId);
        }
    }

    /// <summary>응답이 전달(콜백 실행)된 뒤 완료되는 요청.</summary>
    private Task<(bool success, string msg)> RequestAsync(string trId, Dictionary<string, string> input, Func<Action> read)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
        // delivery action on the UI thread.
        var tcs = new TaskCompletionSource<(bool success, string msg)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var result = Request(trId, input, () =>
        {
            var deliver = read();
            return () =>
            {
                // The task completes even when the caller's callback throws, and the result is
                // always (true, empty) once delivery has run.
                try { deliver(); }
                finally { tcs.TrySetResult((true, string.Empty)); }
            };
        });
        // A rejected request returns its error at once, because no response will ever arrive for
        // it.
        return result.Item1 ? tcs.Task : Task.FromResult(result);
    }

    /// <summary>
    /// Register and unregister both set the key field on InBlock1 first. An empty key, as with the
    /// order notification, leaves the field unset.
    /// </summary>
    private (bool, string) Regist(string autoId, string field, string key, bool register)
    {
        lock (_comLock)
        {
            _com.YOA_SetTRInfo(autoId, "InBlock1");
            if (key.Length > 0) _com.YOA_SetFieldString(field, key, 0);
            return Result(register ? _com.YOA_RegistAuto(autoId) : _com.YOA_UnRegistAuto(autoId));
        }
    }

    /// <summary>
    /// These helpers read from whatever block the last YOA_SetTRInfo call selected, so callers must
    /// select the block first.
    /// </summary>
    private string Str(string field, int index = 0) => _com.YOA_GetFieldString(field, index);
    private double Dbl(string field, int index = 0) => _com.YOA_GetFieldDouble(field, index);
    private long Lng(string field, int index = 0) => _com.YOA_GetFieldLong(field, index);

    /// <summary>
    /// Selecting the block is part of this method. Callers rely on it to read rows from that block
    /// afterwards.
    /// </summary>
    private int Rows(string trId, string block)
    {
        _com.YOA_SetTRInfo(trId, block);
        return _com.YOA_GetRowCount(trId, block);
    }

    /// <summary>"HHmmss" → 오늘 그 시각.</summary>
    private static DateTime ParseTime(string hhmmss) =>
        DateTime.TryParseExact(hhmmss, "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? DateTime.Today.Add(t.TimeOfDay) : DateTime.Now;

    /// <summary>시세 블록(OutBlock1)을 읽어, 부를 때마다 새 틱을 만드는 함수로 돌려준다.</summary>
    private Func<StockPriceTickItem> ReadTick()
    {
        // All fields are copied now, while the lock is held. The returned function builds new tick
        // objects later without any COM access.
        var time = ParseTime(Str("time"));
        double close = Dbl("close"), open = Dbl("open"), high = Dbl("high"), low = Dbl("low"), diff = Dbl("diff"), rate = Dbl("rate"),
            volume = Dbl("volume"), nowVol = Dbl("nowvol"), highLimit = Dbl("highlimit"), lowLimit = Dbl("lowlimit"), prevClose = Dbl("prevclose");
        return () => new StockPriceTickItem
        {
            DateTime = time, Close = close, Open = open, High = high, Low = low, Diff = diff, Rate = rate,
            Volume = volume, NowVol = nowVol, HighLimit = highLimit, LowLimit = lowLimit, PreviousClose = prevClose,
        };
    }

    /// <summary>OutBlock2 의 1~10호가: 매도는 최우선(낮은 가격)부터, 매수는 먼 호가(낮은 가격)부터 — 둘 다 가격 오름차순.</summary>
    private (List<AskBidRowModel> ask, List<AskBidRowModel> bid) ReadHogaLevels(string trId)
    {
        var ask = new List<AskBidRowModel>();
        var bid = new List<AskBidRowModel>();
        // Inserting bids at the front reverses their order, while asks keep row order.
        for (int i = 0, n = Rows(trId, "OutBlock2"); i < n; i++)
        {
            ask.Add(new AskBidRowModel { Price = Dbl("askprice", i), Qty = Dbl("askqty", i), Change = Dbl("askchange", i) });
            bid.Insert(0, new AskBidRowModel { Price = Dbl("bidprice", i), Qty = Dbl("bidqty", i), Change = Dbl("bidchange", i) });
        }
        // Example: with a largest quantity of 500 on either side, a level with 250 gets BarRatio
        // 0.5. No rows, or all zero quantities, give 0.
        double max = ask.Concat(bid).Select(r => r.Qty).DefaultIfEmpty(0).Max();
        foreach (var row in ask.Concat(bid)) row.BarRatio = max > 0 ? row.Qty / max : 0;
        return (ask, bid);
    }

    private static void RunOnUi(Action action)
    {
        // HasWpf is computed once from whether PresentationFramework can be loaded. Without it,
        // actions run on the calling thread.
        if (HasWpf) RunOnDispatcher(action);
        else action();
    }

    /// <summary>
    /// NoInlining keeps the Application reference in its own method, so it is not compiled into
    /// RunOnUi when WPF is absent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunOnDispatcher(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no Dispatcher, or when already on its thread, the action runs inline. Otherwise
        // BeginInvoke queues it without waiting.
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    #endregion
}
