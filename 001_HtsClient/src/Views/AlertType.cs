/*
 * Each name also picks a theme brush: the name followed by Brush.
 */
namespace HtsClient.Views
{
    /// <summary>알림 대화상자 종류</summary>
    public enum AlertType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
