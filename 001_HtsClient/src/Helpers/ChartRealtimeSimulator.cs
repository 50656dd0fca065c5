using System.Windows.Threading;
using HtsClient.Models.Chart;

namespace HtsClient.Helpers
{
    /// <summary>
    /// 틱 수신 시뮬레이터: 시작 가격에서 무작위로 움직이는 체결 틱을 1초마다 만들어 콜백으로 넘긴다.
    /// 만든 스레드(UI)의 DispatcherTimer로 돌므로 콜백도 그 스레드에서 불린다.
    /// MainHtsViewModel은 실시간 시세 등록이 거절된 종목에서 차트를 받은 뒤 마지막 종가로 시작하고, 종목을 바꿀 때 멈춘다.
    /// </summary>
    public class ChartRealtimeSimulator
    {
        private readonly Action<StockPriceTickItem> _onTick;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly Random _random = new Random();

        private double _previousClose;
        private double _price;
        private double _high;
        private double _low;
        private double _volume;

        public ChartRealtimeSimulator(Action<StockPriceTickItem> onTick)
        {
            _onTick = onTick;
            _timer.Tick += (_, _) => _onTick(NextTick());
        }

        /// <summary>
        /// price(마지막 종가)에서 시작한다. 가격을 모르면(0 이하) 시작하지 않는다.
        /// </summary>
        public void Start(double price)
        {
            _timer.Stop();
            if (price <= 0) return;
            _previousClose = _price = _high = _low = price;
            _volume = 0;
            _timer.Start();
        }

        public void Stop() => _timer.Stop();

        private StockPriceTickItem NextTick()
        {
            // 호가 단위: 1,000 이상은 1원, 그 아래는 0.01 (해외). 한 틱에 약 0.1% 단위로 -2~+2 칸 움직인다.
            double unit = _previousClose >= 1000 ? 1 : 0.01;
            double step = Math.Max(unit, Math.Round(_previousClose * 0.001 / unit) * unit);
            _price = Math.Max(unit, Math.Round((_price + step * _random.Next(-2, 3)) / unit) * unit);
            _high = Math.Max(_high, _price);
            _low = Math.Min(_low, _price);

            // 체결량(NowVol)은 부호로 매수(+)/매도(-)를 나타낸다. Volume은 당일 누적, Money는 이번 체결 대금.
            double nowVol = _random.Next(1, 101) * (_random.Next(2) == 0 ? 1 : -1);
            _volume += Math.Abs(nowVol);

            return new StockPriceTickItem
            {
                DateTime = DateTime.Now,
                Open = _previousClose,
                High = _high,
                HighLimit = _previousClose * 1.3,
                Low = _low,
                LowLimit = _previousClose * 0.7,
                Close = _price,
                Volume = _volume,
                NowVol = nowVol,
                Money = _price * Math.Abs(nowVol),
                Diff = _price - _previousClose,
                Rate = (_price - _previousClose) / _previousClose * 100.0,
                PreviousClose = _previousClose
            };
        }
    }
}
