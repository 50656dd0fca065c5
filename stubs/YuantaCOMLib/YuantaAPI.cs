// Stand-in for the broker's (Yuanta Securities) COM API, YuantaCOMLib: the API object the client creates,
// answering from the in-memory Market. Written from the client's calls:
//  - YOA_Initial opens the market (prices move every 200 ms); a URL containing "simul" is the
//    mock-investment server. YOA_Login accepts the credentials it is given and lists the server's account
//    (real 27012345601, password 1234; mock 50012345601, password 0000).
//  - A request: YOA_SetTRInfo(tr, "InBlock1"), YOA_SetFieldString(...), YOA_Request(tr) returns a request id,
//    or at once a negative error code (YOA_GetErrorMessage) when it is refused. The answer comes later in
//    ReceiveData(reqId, tr); while it runs, YOA_SetTRInfo(tr, "OutBlock1"/"OutBlock2"/"OutBlock3") and
//    YOA_GetRowCount / YOA_GetField* read it. TRs: PWCHECK, APPAAA, BALANCE, NOCHEGYOL, CHEGYOL, ORDER,
//    PRICE, HOGA, CHART.
//  - Real time: YOA_SetTRInfo(auto, "InBlock1"), YOA_SetFieldString("jongcode" | "accountno", ...),
//    YOA_RegistAuto(auto); data comes in ReceiveRealData(auto), read the same way. Autos: RT_PRICE, RT_HOGA
//    (per code), RT_ORDER (order and fill notices).
// Events are raised one at a time on a worker thread, after the call that caused them has returned.
using System.Globalization;
using Packet = System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>>;

namespace YuantaCOMLib;

public class YuantaAPI : IYuantaAPI
{
    internal const int ERR_NOT_INITIAL = -1, ERR_NOT_LOGIN = -2, ERR_UNKNOWN_ID = -3, ERR_ACCOUNT = -4, ERR_PASSWORD = -5,
        ERR_CODE = -6, ERR_VALUE = -7, ERR_CASH = -8, ERR_HOLDING = -9, ERR_NO_ORDER = -10;

    private static readonly Dictionary<int, string> Messages = new()
    {
        [0] = "정상 처리되었습니다.",
        [ERR_NOT_INITIAL] = "API가 초기화되지 않았습니다.",
        [ERR_NOT_LOGIN] = "로그인되어 있지 않습니다.",
        [ERR_UNKNOWN_ID] = "알 수 없는 TR 또는 실시간 ID입니다.",
        [ERR_ACCOUNT] = "계좌번호가 올바르지 않습니다.",
        [ERR_PASSWORD] = "계좌 비밀번호가 일치하지 않습니다.",
        [ERR_CODE] = "종목코드가 올바르지 않습니다.",
        [ERR_VALUE] = "가격, 수량 등 입력값이 올바르지 않습니다.",
        [ERR_CASH] = "주문가능금액이 부족합니다.",
        [ERR_HOLDING] = "매도가능수량이 부족합니다.",
        [ERR_NO_ORDER] = "원주문이 없거나 이미 처리되었습니다.",
    };

    /// <summary>요청의 응답 (요청 ID, TR ID).</summary>
    public event Action<int, string>? ReceiveData;
    /// <summary>등록한 실시간 데이터 (실시간 ID).</summary>
    public event Action<string>? ReceiveRealData;

    private const int TickMs = 200;
    private readonly Market _market = new();
    private Timer? _timer;
    private string? _url, _path;
    private Account[]? _accounts;
    private readonly HashSet<(string Auto, string Key)> _autos = [];
    private Dictionary<string, string> _input = [];
    private string _readBlock = "OutBlock1";
    private Packet _current = [];
    private Task _events = Task.CompletedTask;
    private readonly object _eventsLock = new();
    private int _reqId;

    public YuantaAPI()
    {
        _market.Notice = row =>
        {
            if (_autos.Any(a => a.Auto == "RT_ORDER" && (a.Key == "" || a.Key == (string)row["accountno"])))
                Post(new() { ["OutBlock1"] = [row] }, () => ReceiveRealData?.Invoke("RT_ORDER"));
        };
    }

    public int YOA_Initial(string bstrURL, string bstrPath)
    {
        lock (_market)
        {
            (_url, _path) = (bstrURL, bstrPath);
            _timer ??= new Timer(_ => OnTick(), null, TickMs, TickMs);
        }
        return 0;
    }

    public int YOA_Login(string bstrUserID, string bstrUserPW, string bstrCertPW)
    {
        if (_url == null) return ERR_NOT_INITIAL;
        // The user ID, password and certificate password are never checked: any credentials log in
        // once YOA_Initial has run, and the account list becomes the one account of the server the
        // URL points to. A broker's real login authenticates these credentials and fails on wrong
        // ones.
        _accounts = [_url.Contains("simul", StringComparison.OrdinalIgnoreCase) ? _market.Mock : _market.Real];
        return 0;
    }

    public string YOA_GetErrorMessage(int nErrCode) => Messages.GetValueOrDefault(nErrCode, $"오류 코드 {nErrCode}");

    public int YOA_GetAccountCount() => _accounts?.Length ?? 0;

    public string YOA_GetAccount(int nIndex) => _accounts?.ElementAtOrDefault(nIndex)?.No ?? "";

    /// <summary>nInfoType 0: 계좌명.</summary>
    public string YOA_GetAccountInfo(int nInfoType, string bstrAccount) =>
        nInfoType == 0 ? _accounts?.FirstOrDefault(a => a.No == bstrAccount)?.Name ?? "" : "";

    /// <summary>nMarketType 0: 국내 주식, 1: 해외(미국) 주식.</summary>
    private IEnumerable<Stock> Master(int marketType) =>
        _url == null || marketType is not (0 or 1) ? [] : _market.Stocks.Where(s => s.IsUs == (marketType == 1));

    public int YOA_GetCodeCount(int nMarketType) => Master(nMarketType).Count();

    /// <summary>nInfoType 0: 종목코드, 1: 종목명, 2: 시장구분(jangtype), 3: ETF 여부("1"/"0").</summary>
    public string YOA_GetCodeInfoByIndex(int nMarketType, int nInfoType, int nIndex)
    {
        var s = Master(nMarketType).ElementAtOrDefault(nIndex);
        if (s == null) return "";
        return nInfoType switch { 0 => s.Code, 1 => s.Name, 2 => s.JangType.ToString(), 3 => s.IsEtf ? "1" : "0", _ => "" };
    }

    public int YOA_SetTRInfo(string bstrTRID, string bstrBlockName)
    {
        if (bstrBlockName.StartsWith("In")) _input = [];
        else _readBlock = bstrBlockName;
        return 0;
    }

    public int YOA_SetFieldString(string bstrFieldName, string bstrValue, int nOccursIndex)
    {
        _input[bstrFieldName] = bstrValue;
        return 0;
    }

    public int YOA_Request(string bstrDSOID, bool bReleaseData, int nNextReqID)
    {
        if (_url == null) return ERR_NOT_INITIAL;
        if (_accounts == null) return ERR_NOT_LOGIN;
        Packet answer = [];
        int err;
        lock (_market) err = Serve(bstrDSOID, _input, answer);
        if (err < 0) return err;
        int reqId = Interlocked.Increment(ref _reqId);
        Post(answer, () => ReceiveData?.Invoke(reqId, bstrDSOID));
        return reqId;
    }

    private object? Field(string name, int index) =>
        _current.TryGetValue(_readBlock, out var rows) && index >= 0 && index < rows.Count ? rows[index].GetValueOrDefault(name) : null;

    public string YOA_GetFieldString(string bstrFieldName, int nOccursIndex) =>
        Convert.ToString(Field(bstrFieldName, nOccursIndex), CultureInfo.InvariantCulture) ?? "";

    public double YOA_GetFieldDouble(string bstrFieldName, int nOccursIndex) =>
        Convert.ToDouble(Field(bstrFieldName, nOccursIndex) ?? 0, CultureInfo.InvariantCulture);

    public long YOA_GetFieldLong(string bstrFieldName, int nOccursIndex) =>
        Convert.ToInt64(Field(bstrFieldName, nOccursIndex) ?? 0, CultureInfo.InvariantCulture);

    public int YOA_GetRowCount(string bstrTRID, string bstrBlockName) =>
        _current.TryGetValue(bstrBlockName, out var rows) ? rows.Count : 0;

    public int YOA_RegistAuto(string bstrAutoID) => Auto(bstrAutoID, true);

    public int YOA_UnRegistAuto(string bstrAutoID) => Auto(bstrAutoID, false);

    /// <summary>설정 항목이 없는 대역이라 아무것도 하지 않는다.</summary>
    public void YOA_SetConfig(int nKey, int nValue) { }

    public void YOA_UnInitial()
    {
        lock (_market)
        {
            _timer?.Dispose();
            (_timer, _url, _accounts) = (null, null, null);
            _autos.Clear();
        }
    }

    /// <summary>접속을 끊고 같은 서버로 다시 연다. 로그인은 다시 해야 한다.</summary>
    public void YOA_ReStart()
    {
        var (url, path) = (_url, _path);
        YOA_UnInitial();
        if (url != null) YOA_Initial(url, path!);
    }

    private int Auto(string autoId, bool register)
    {
        if (_accounts == null) return ERR_NOT_LOGIN;
        if (autoId is not ("RT_PRICE" or "RT_HOGA" or "RT_ORDER")) return ERR_UNKNOWN_ID;
        string key = _input.GetValueOrDefault(autoId == "RT_ORDER" ? "accountno" : "jongcode", "");
        lock (_market)
        {
            if (autoId != "RT_ORDER" && _market.Find(key) == null) return ERR_CODE;
            if (register) _autos.Add((autoId, key)); else _autos.Remove((autoId, key));
        }
        return 0;
    }

    private void OnTick()
    {
        lock (_market)
        {
            _market.Tick();
            foreach (var (auto, key) in _autos.Where(a => a.Auto != "RT_ORDER"))
            {
                var s = _market.Find(key)!;
                Packet p = [];
                if (auto == "RT_PRICE") Add(p, "OutBlock1", Quote(s)); else Hoga(s, p);
                Post(p, () => ReceiveRealData?.Invoke(auto));
            }
        }
    }

    /// <summary>이벤트는 작업 스레드에서 차례로, 그 이벤트의 데이터를 읽을 수 있게 한 채로 올린다.</summary>
    private void Post(Packet packet, Action raise)
    {
        lock (_eventsLock) _events = _events.ContinueWith(_ => { _current = packet; raise(); }, TaskScheduler.Default);
    }

    private static void Add(Packet p, string block, Dictionary<string, object> row)
    {
        if (!p.TryGetValue(block, out var rows)) p[block] = rows = [];
        rows.Add(row);
    }

    private int Serve(string tr, Dictionary<string, string> input, Packet answer)
    {
        string F(string name) => input.GetValueOrDefault(name, "");
        double D(string name) => double.TryParse(F(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        var acc = _accounts!.FirstOrDefault(a => a.No == F("accountno"));
        var stock = _market.Find(F("jongcode"));
        // 계좌 TR은 계좌번호와 계좌 비밀번호를 확인한다.
        if (tr is "PWCHECK" or "BALANCE" or "NOCHEGYOL" or "CHEGYOL" or "ORDER")
        {
            if (acc == null) return ERR_ACCOUNT;
            if (acc.Password != F("password")) return ERR_PASSWORD;
        }
        if (tr is "PRICE" or "HOGA" or "CHART" && stock == null) return ERR_CODE;
        string currency = F("currency") == "USD" ? "USD" : "KRW";

        switch (tr)
        {
            case "PWCHECK":
                return 0;
            case "APPAAA":
                // 시세 이용 약정 확인: 로그인한 서버의 계좌면 약정된 것으로 답한다.
                return acc == null ? ERR_ACCOUNT : 0;
            case "BALANCE":
                Add(answer, "OutBlock1", new() { ["deposit"] = acc!.Cash[currency], ["orderable"] = _market.Orderable(acc, currency) });
                foreach (var (code, h) in acc.Holdings)
                {
                    var s = _market.Find(code)!;
                    if (s.Currency != currency) continue;
                    Add(answer, "OutBlock2", new()
                    {
                        ["jongcode"] = code, ["jongname"] = s.Name, ["qty"] = h.Qty, ["avgprice"] = h.Avg,
                        ["close"] = s.Price, ["diff"] = s.Price - s.PrevClose, ["rate"] = s.Rate,
                    });
                }
                return 0;
            case "NOCHEGYOL":
                foreach (var o in acc!.Open.Where(o => o.Stock.Currency == currency))
                    Add(answer, "OutBlock2", new()
                    {
                        ["orderno"] = o.No, ["jongcode"] = o.Stock.Code, ["jongname"] = o.Stock.Name, ["bidask"] = o.IsBuy ? 2 : 1,
                        ["orderprice"] = o.Price, ["orderqty"] = o.Qty, ["micheqty"] = o.Remaining,
                    });
                return 0;
            case "CHEGYOL":
                foreach (var f in acc!.Fills.Where(f => f.Stock.Currency == currency))
                    Add(answer, "OutBlock2", new()
                    {
                        ["orderno"] = f.OrderNo, ["jongcode"] = f.Stock.Code, ["jongname"] = f.Stock.Name, ["bidask"] = f.IsBuy ? 2 : 1,
                        ["cheprice"] = f.Price, ["cheqty"] = f.Qty, ["chetime"] = f.Time.ToString("HHmmss"),
                    });
                return 0;
            case "ORDER":
            {
                // modcan 1: 신규, 2: 정정, 3: 취소. bidask 2: 매수, 1: 매도. market "Y": 시장가.
                int modcan = (int)D("modcan");
                bool isMarket = F("market") == "Y";
                long orderNo = 0;
                int err = modcan != 1 ? _market.Revise(acc!, (long)D("orgorderno"), modcan == 3, isMarket, D("price"), (long)D("qty"), out orderNo)
                    : stock == null ? ERR_CODE : _market.Place(acc!, stock, F("bidask") == "2", isMarket, D("price"), (long)D("qty"), out orderNo);
                if (err < 0) return err;
                Add(answer, "OutBlock1", new() { ["orderno"] = orderNo });
                return 0;
            }
            case "PRICE":
                Add(answer, "OutBlock1", Quote(stock!));
                return 0;
            case "HOGA":
                Hoga(stock!, answer);
                foreach (var t in stock!.Trades)
                    Add(answer, "OutBlock3", new() { ["price"] = t.Price, ["qty"] = t.Qty, ["isup"] = t.IsUp ? 1 : 0 });
                return 0;
            case "CHART":
            {
                var bars = _market.Bars(stock!, F("timeframe"), (int)D("count"));
                if (bars == null) return ERR_VALUE;
                foreach (var b in bars)
                    Add(answer, "OutBlock2", new()
                    {
                        ["date"] = b.Time.ToString("yyyyMMdd"), ["time"] = b.Time.ToString("HHmmss"),
                        ["open"] = b.Open, ["high"] = b.High, ["low"] = b.Low, ["close"] = b.Close, ["volume"] = b.Volume,
                    });
                return 0;
            }
            default:
                return ERR_UNKNOWN_ID;
        }
    }

    private static Dictionary<string, object> Quote(Stock s) => new()
    {
        ["jongcode"] = s.Code, ["time"] = DateTime.Now.ToString("HHmmss"),
        ["close"] = s.Price, ["open"] = s.Open, ["high"] = s.High, ["low"] = s.Low,
        ["diff"] = Math.Round(s.Price - s.PrevClose, 2), ["rate"] = s.Rate, ["prevclose"] = s.PrevClose,
        ["highlimit"] = s.HighLimit, ["lowlimit"] = s.LowLimit, ["volume"] = s.Volume, ["nowvol"] = s.LastQty,
    };

    /// <summary>OutBlock1: 총잔량과 직전 대비 증감, OutBlock2: 1~10호가 (최우선부터).</summary>
    private static void Hoga(Stock s, Packet p)
    {
        Add(p, "OutBlock1", new()
        {
            ["jongcode"] = s.Code, ["time"] = DateTime.Now.ToString("HHmmss"),
            ["totalask"] = s.AskQty.Sum(), ["totalbid"] = s.BidQty.Sum(),
            ["totalaskchange"] = s.AskChange.Sum(), ["totalbidchange"] = s.BidChange.Sum(),
        });
        for (int i = 0; i < 10; i++)
            Add(p, "OutBlock2", new()
            {
                ["askprice"] = Math.Round(s.Ask + i * s.Unit, 2), ["askqty"] = s.AskQty[i], ["askchange"] = s.AskChange[i],
                ["bidprice"] = Math.Round(s.Bid - i * s.Unit, 2), ["bidqty"] = s.BidQty[i], ["bidchange"] = s.BidChange[i],
            });
    }
}
