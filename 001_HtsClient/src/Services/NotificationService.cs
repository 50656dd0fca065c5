using System.Windows;

namespace HtsClient.Services
{
    public static class NotificationService
    {
        // -- 스택형 토스트 배치 상수 --
        private const double ToastWidth  = 320;
        private const double ToastMargin = 12;    // 화면 가장자리 여백
        private const double ToastGap    = 8;     // 토스트 간 수직 간격
        private static readonly List<Views.ToastNotificationWindow> _active = [];

        /// <summary>주문 체결 알림</summary>
        public static void NotifyOrderFill(string stockName, bool isBuy, double price, long qty, bool isOverseas = false)
        {
            // Overseas prices keep four decimals with a dollar sign, domestic ones are whole
            // numbers with separators: 1234.5 becomes "$1,234.5000" or "1,235원".
            string priceStr = isOverseas ? $"${price:#,0.0000}" : $"{price:N0}원";
            if (isBuy)
                Show($"매수 체결", $"{stockName}  {priceStr} × {qty:N0}주", Views.ToastType.Success);
            else
                Show($"매도 체결", $"{stockName}  {priceStr} × {qty:N0}주", Views.ToastType.Info);
        }

        /// <summary>전략 상태 변경 알림</summary>
        public static void NotifyStrategyState(string stockName, StrategyStep step, int slotOrder = 0)
        {
            // Steps without a case here show no toast at all.
            switch (step)
            {
                case StrategyStep.WaitBuy:
                    Show("매수 감시 시작", $"{stockName} 매수 조건 감시 중", Views.ToastType.Info);
                    break;
                case StrategyStep.BuyEnd:
                    Show("매수 완료", $"{stockName} 전략 매수가 완료되었습니다", Views.ToastType.Success);
                    break;
                case StrategyStep.SellEnd:
                    Show("매도 완료", $"{stockName} 전략 매도가 완료되었습니다", Views.ToastType.Info);
                    break;
                case StrategyStep.Stop:
                    // A slot order of 0 or less drops the ordinal, so slot 2 reads "2차 손절 발동" and
                    // slot 0 reads "손절 발동".
                    string stopLabel = slotOrder > 0 ? $"{slotOrder}차 손절 발동" : "손절 발동";
                    Show(stopLabel, $"{stockName} 손절 조건이 충족되었습니다", Views.ToastType.Info);
                    break;
                case StrategyStep.Profit:
                    string profitLabel = slotOrder > 0 ? $"{slotOrder}차 익절 달성" : "익절 달성";
                    Show(profitLabel, $"{stockName} 익절 목표가에 도달했습니다", Views.ToastType.Success);
                    break;
            }
        }

        /// <summary>
        /// 스택형 토스트 표시 — 여러 개를 동시에 출력해도 겹치지 않게 아래→위로 쌓아 올림.
        ///
        /// 동작 원리:
        ///  1) 새 창은 오른쪽 하단 화면 밖에서 Show 후 Loaded 이벤트에서 수직 위치 계산
        ///  2) _active 배열 앞(가장 오래된 토스트)부터 순서대로 ActualHeight를 누적해 위로 쌓음
        ///  3) 창이 닫히면(Dismissed) 즉시 RepositionAll을 호출해 남은 창을 재배치
        /// </summary>
        public static void Show(string title, string body, Views.ToastType type = Views.ToastType.Info)
        {
            // All window work runs on the UI thread, so callers on background threads can use
            // this; Invoke blocks the caller until the toast is created.
            Application.Current.Dispatcher.Invoke(() =>
            {
                switch (type)
                {
                    case Views.ToastType.Warning: System.Media.SystemSounds.Exclamation.Play(); break;
                    case Views.ToastType.Danger:  System.Media.SystemSounds.Hand.Play();        break;
                    default:                      System.Media.SystemSounds.Asterisk.Play();    break;
                }

                var window = new Views.ToastNotificationWindow(title, body, type);
                var wa     = SystemParameters.WorkArea;

                window.Left = wa.Right - ToastWidth - ToastMargin;
                // Placed at the work-area bottom until Loaded, because height is not known before
                // layout.
                window.Top  = wa.Bottom; // Loaded에서 실제 위치 계산

                // Loaded 시점에는 ActualHeight가 확정되므로 이때 위치를 계산
                window.Loaded += (_, _) => RepositionAll();

                // Removing before repositioning lets the remaining toasts close the gap left by
                // this one.
                window.Dismissed += () =>
                {
                    _active.Remove(window);
                    RepositionAll();
                };

                // Added before Show so the Loaded handler's RepositionAll already includes this
                // window.
                _active.Add(window);
                window.Show();
            });
        }

        /// <summary>
        /// _active의 모든 토스트를 아래에서 위로 쌓아 재배치.
        /// 각 창의 ActualHeight를 누적해 새 Top 좌표를 결정하므로
        /// 창마다 높이가 달라도 겹치지 않음.
        /// </summary>
        private static void RepositionAll()
        {
            var wa      = SystemParameters.WorkArea;
            double baseY = wa.Bottom - ToastMargin;

            // Index 0 is the oldest toast and sits lowest; each newer one stacks above. With
            // heights 80 and 60 and a bottom of 1000, tops are 908 and 840.
            for (int i = 0; i < _active.Count; i++)
            {
                // A window not yet loaded may report ActualHeight 0; it is placed again when its
                // own Loaded fires.
                double h = _active[i].ActualHeight;
                baseY   -= h;
                _active[i].Top = baseY;
                baseY   -= ToastGap;
            }
        }
    }
}
