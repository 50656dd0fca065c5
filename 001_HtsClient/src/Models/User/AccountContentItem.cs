/*
 * Plain data holder for three string settings, each defaulting to empty, with no change
 * notification.
 */
using System.Text.Json.Serialization;

namespace HtsClient.Models.User
{
    public class AccountContentItem
    {
        public string AccountAid { get; set; } = string.Empty;
        public string IsMobile { get; set; } = string.Empty;
        public string ScreenNumber { get; set; } = string.Empty;
    }
}
