namespace HtsClient.Models.Chart
{
    /// <summary>
    /// 차트에 가로선으로 그리는 전략 가격 한 줄 (매수/손절/익절/상단·하단매도 차수)
    /// </summary>
    public class StrategyLineItem
    {
        public StrategyLineItem(double price, SplitType splitType, string label, bool isAlertFired = false)
        {
            Price = price;
            SplitType = splitType;
            Label = label;
            IsAlertFired = isAlertFired;
        }

        public double Price { get; }
        public SplitType SplitType { get; }
        public string Label { get; }
        /// <summary>이 가격의 감시 알림이 이미 울렸는지</summary>
        public bool IsAlertFired { get; }
    }
}
