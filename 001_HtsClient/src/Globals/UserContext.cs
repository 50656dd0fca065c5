/*
 * Static flag for whether the logged-in user has admin rights.
 */
namespace HtsClient.Globals
{
    /// <summary>로그인한 사용자</summary>
    public static class UserContext
    {
        public static bool IsAdmin { get; set; }
    }
}
