// Stand-in for the broker's (Yuanta Securities) COM API, YuantaCOMLib: the small market behind YuantaAPI,
// in memory. A few domestic and US stocks whose prices move on every Tick, ten order-book levels on each
// side of the price, market and limit orders that fill when the price allows, and accounts whose cash,
// holdings and unfilled orders follow the fills. Callers hold the Market's lock.
namespace YuantaCOMLib;

internal class Stock(string code, string name, int jangType, bool isEtf, double prevClose)
{
    public readonly string Code = code, Name = name;
    public readonly int JangType = jangType;   // 1 KOSPI, 2 KOSDAQ, 87 NYSE, 88 NASDAQ, 89 AMEX
    public readonly bool IsEtf = isEtf;
    public readonly double PrevClose = prevClose;
    public double Price = prevClose, Open = prevClose, High = prevClose, Low = prevClose;
    public long Volume, LastQty;               // LastQty: 직전 체결량 (매수 체결 +, 매도 체결 -)
    public readonly long[] AskQty = new long[10], BidQty = new long[10], AskChange = new long[10], BidChange = new long[10];
    public readonly List<(double Price, long Qty, bool IsUp)> Trades = [];   // 최근 체결, 최신 먼저

    public bool IsUs => JangType >= 87;
    public string Currency => IsUs ? "USD" : "KRW";
    /// <summary>호가 단위: 해외 0.01달러, 국내는 가격대별 KRX 단위.</summary>
    public double UnitAt(double p) => IsUs ? 0.01
        : p < 2000 ? 1 : p < 5000 ? 5 : p < 20000 ? 10 : p < 50000 ? 50 : p < 200000 ? 100 : p < 500000 ? 500 : 1000;
    public double Unit => UnitAt(Price);
    public double Round(double p) => Math.Round(Math.Round(p / UnitAt(p)) * UnitAt(p), 2);
    /// <summary>국내 상하한가: 전일 종가 ±30%. 해외는 없음(0).</summary>
    public double HighLimit => IsUs ? 0 : Round(PrevClose * 1.3);
    public double LowLimit => IsUs ? 0 : Round(PrevClose * 0.7);
    public double Ask => Math.Round(Price + Unit, 2);   // 최우선 매도호가
    public double Bid => Price;                          // 최우선 매수호가
    public double Rate => Math.Round((Price - PrevClose) / PrevClose * 100, 2);
}

internal class Account(string no, string password, string name, double krw, double usd)
{
    public readonly string No = no, Password = password, Name = name;
    public readonly Dictionary<string, double> Cash = new() { ["KRW"] = krw, ["USD"] = usd };
    public readonly Dictionary<string, (long Qty, double Avg)> Holdings = [];
    public readonly List<Order> Open = [];
    public readonly List<(long OrderNo, Stock Stock, bool IsBuy, double Price, long Qty, DateTime Time)> Fills = [];
}

internal class Order
{
    public long No, Qty, Remaining;
    public required Account Account;
    public required Stock Stock;
    public bool IsBuy, IsMarket;
    public double Price;   // 시장가는 0
}

internal class Market
{
    public readonly List<Stock> Stocks =
    [
        new("005930", "삼성전자", 1, false, 71000),
        new("000660", "SK하이닉스", 1, false, 182000),
        new("035720", "카카오", 1, false, 45500),
        new("247540", "에코프로비엠", 2, false, 251000),
        new("069500", "KODEX 200", 1, true, 35000),
        new("AAPL", "Apple Inc", 88, false, 190),
        new("MSFT", "Microsoft Corp", 88, false, 410),
        new("KO", "Coca-Cola Co", 87, false, 60),
        new("SPY", "SPDR S&P 500 ETF", 89, true, 500),
    ];
    public readonly Account Real = new("27012345601", "1234", "홍길동", 10_000_000, 10_000);
    public readonly Account Mock = new("50012345601", "0000", "모의투자", 100_000_000, 100_000);
    /// <summary>주문 접수/정정/취소/체결 통보 한 건.</summary>
    public Action<Dictionary<string, object>>? Notice;

    private readonly Random _rnd = new();
    private long _orderNo = 10000, _cheNo;

    /// <summary>장이 이미 열려 한 번씩 체결된 상태로 시작한다.</summary>
    public Market() => Tick();

    public Stock? Find(string code) => Stocks.FirstOrDefault(s => s.Code == code);

    /// <summary>모든 종목이 한 호가 단위 안에서 움직이고 한 건씩 체결된다. 그 뒤 미체결 주문을 맞춰 본다.</summary>
    public void Tick()
    {
        foreach (var s in Stocks)
        {
            int step = _rnd.Next(-1, 2);
            double next = Math.Round(s.Price + step * s.Unit, 2);
            if (next > 0 && (s.IsUs || (next <= s.HighLimit && next >= s.LowLimit))) s.Price = next;
            long qty = _rnd.Next(1, 100);
            bool up = step > 0 || (step == 0 && _rnd.Next(2) == 0);
            s.LastQty = up ? qty : -qty;
            s.Volume += qty;
            s.High = Math.Max(s.High, s.Price);
            s.Low = Math.Min(s.Low, s.Price);
            s.Trades.Insert(0, (s.Price, qty, up));
            if (s.Trades.Count > 20) s.Trades.RemoveAt(20);
            Requote(s);
        }
        foreach (var o in Real.Open.Concat(Mock.Open).ToList()) TryFill(o);
    }

    private void Requote(Stock s)
    {
        for (int i = 0; i < 10; i++)
        {
            long ask = _rnd.Next(1, 50) * 10, bid = _rnd.Next(1, 50) * 10;
            s.AskChange[i] = ask - s.AskQty[i];
            s.BidChange[i] = bid - s.BidQty[i];
            s.AskQty[i] = ask;
            s.BidQty[i] = bid;
        }
    }

    /// <summary>주문가능금액: 예수금에서 미체결 매수 주문금액을 뺀 값.</summary>
    public double Orderable(Account a, string currency) =>
        a.Cash[currency] - a.Open.Where(o => o.IsBuy && o.Stock.Currency == currency).Sum(o => o.Price * o.Remaining);

    private static long Sellable(Account a, Stock s) =>
        (a.Holdings.TryGetValue(s.Code, out var h) ? h.Qty : 0) - a.Open.Where(o => !o.IsBuy && o.Stock == s).Sum(o => o.Remaining);

    public int Place(Account a, Stock s, bool isBuy, bool isMarket, double price, long qty, out long orderNo)
    {
        orderNo = 0;
        if (qty <= 0 || (!isMarket && price <= 0)) return YuantaAPI.ERR_VALUE;
        if (isBuy && (isMarket ? s.Ask : price) * qty > Orderable(a, s.Currency)) return YuantaAPI.ERR_CASH;
        if (!isBuy && qty > Sellable(a, s)) return YuantaAPI.ERR_HOLDING;
        var o = new Order { No = orderNo = ++_orderNo, Account = a, Stock = s, IsBuy = isBuy, IsMarket = isMarket,
            Price = isMarket ? 0 : price, Qty = qty, Remaining = qty };
        a.Open.Add(o);
        Notify(o, 1, 0, 0);
        TryFill(o);
        return 0;
    }

    /// <summary>정정(cancel=false) 또는 취소: 원주문 잔량에서 qty(0 이하면 잔량 전부)를 떼어 새 주문번호로 처리.</summary>
    public int Revise(Account a, long origNo, bool cancel, bool isMarket, double price, long qty, out long orderNo)
    {
        orderNo = 0;
        var orig = a.Open.FirstOrDefault(o => o.No == origNo);
        if (orig == null) return YuantaAPI.ERR_NO_ORDER;
        if (qty <= 0) qty = orig.Remaining;
        if (qty > orig.Remaining || (!cancel && !isMarket && price <= 0)) return YuantaAPI.ERR_VALUE;
        if (cancel) (isMarket, price) = (orig.IsMarket, orig.Price);
        else if (orig.IsBuy && ((isMarket ? orig.Stock.Ask : price) - orig.Price) * qty > Orderable(a, orig.Stock.Currency))
            return YuantaAPI.ERR_CASH;
        orig.Remaining -= qty;
        if (orig.Remaining == 0) a.Open.Remove(orig);
        var o = new Order { No = orderNo = ++_orderNo, Account = a, Stock = orig.Stock, IsBuy = orig.IsBuy, IsMarket = isMarket,
            Price = isMarket ? 0 : price, Qty = qty, Remaining = qty };
        Notify(o, cancel ? 3 : 2, origNo, qty);
        if (cancel) return 0;
        a.Open.Add(o);
        TryFill(o);
        return 0;
    }

    /// <summary>시장가는 바로, 지정가는 최우선 호가가 주문가에 닿으면 그 호가에 전량 체결.</summary>
    private void TryFill(Order o)
    {
        var s = o.Stock;
        var a = o.Account;
        double px = o.IsBuy ? s.Ask : s.Bid;
        if (!o.IsMarket && (o.IsBuy ? px > o.Price : px < o.Price)) return;
        long q = o.Remaining;
        a.Open.Remove(o);
        o.Remaining = 0;
        a.Cash[s.Currency] += (o.IsBuy ? -px : px) * q;
        a.Holdings.TryGetValue(s.Code, out var h);
        h = o.IsBuy ? (h.Qty + q, (h.Avg * h.Qty + px * q) / (h.Qty + q)) : (h.Qty - q, h.Avg);
        if (h.Qty > 0) a.Holdings[s.Code] = h; else a.Holdings.Remove(s.Code);
        a.Fills.Add((o.No, s, o.IsBuy, px, q, DateTime.Now));
        Notify(o, 1, 0, 0, ++_cheNo, px, q);
    }

    private void Notify(Order o, int modCan, long orgNo, long corQty, long cheNo = 0, double chePrice = 0, long cheQty = 0) =>
        Notice?.Invoke(new()
        {
            ["accountno"] = o.Account.No, ["orderno"] = o.No, ["orgorderno"] = orgNo, ["modcan"] = modCan,
            ["jongcode"] = o.Stock.Code, ["jongname"] = o.Stock.Name, ["bidask"] = o.IsBuy ? 2 : 1,
            ["orderqty"] = o.Qty, ["orderprice"] = o.Price, ["corqty"] = corQty,
            ["cheno"] = cheNo, ["cheprice"] = chePrice, ["cheqty"] = cheQty, ["chesumqty"] = o.Qty - o.Remaining,
        });

    /// <summary>
    /// 차트 봉 count개, 오래된 것부터. timeFrame: 분 수("1", "5", ...) 또는 "D", "W", "M". 마지막 봉의 종가가
    /// 현재가이고, 그 앞은 종목과 주기마다 같은 난수로 거슬러 만든다. 주기가 틀리면 null.
    /// </summary>
    public List<(DateTime Time, double Open, double High, double Low, double Close, long Volume)>? Bars(Stock s, string timeFrame, int count)
    {
        int minutes = int.TryParse(timeFrame, out var m) ? m : 0;
        if (minutes <= 0 && timeFrame is not ("D" or "W" or "M")) return null;
        var now = DateTime.Now;
        var last = minutes > 0 ? new DateTime(now.Ticks - now.Ticks % TimeSpan.FromMinutes(minutes).Ticks) : now.Date;
        var rnd = new Random(HashCode.Combine(s.Code, timeFrame));
        var bars = new List<(DateTime, double, double, double, double, long)>();
        double close = s.Price;
        for (int i = 0; i < count; i++)
        {
            var t = timeFrame switch
            {
                "D" => last.AddDays(-i),
                "W" => last.AddDays(-7 * i),
                "M" => last.AddMonths(-i),
                _ => last.AddMinutes(-minutes * i),
            };
            double open = s.Round(close * (1 + (rnd.NextDouble() - 0.5) * 0.02));
            double high = s.Round(Math.Max(open, close) * (1 + rnd.NextDouble() * 0.01));
            double low = s.Round(Math.Min(open, close) * (1 - rnd.NextDouble() * 0.01));
            bars.Add((t, open, high, low, close, rnd.Next(1000, 100000)));
            close = open;
        }
        bars.Reverse();
        return bars;
    }
}
