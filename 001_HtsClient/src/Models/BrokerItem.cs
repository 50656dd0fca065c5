/*
 * Selectable broker entry holding a code and a display name.
 */
namespace HtsClient.Models
{
    /// <summary>증권사 선택 항목</summary>
    public class BrokerItem
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
