namespace HtsClient.Models
{
    /// <summary>차트 주기 선택 항목 (표시 이름, 값)</summary>
    public class TimeFrameItem
    {
        public TimeFrameItem(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public string Value { get; }
    }
}
