/*
 * Two switches for the mobile link, both false until set.
 */
namespace HtsClient.Models
{
    /// <summary>모바일 연동 설정</summary>
    public class MobileSettings
    {
        public bool Enabled { get; set; }
        public bool AutoConnect { get; set; }
    }
}
