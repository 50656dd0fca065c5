namespace HtsClient.Models
{
    /// <summary>로그인 설정 파일 (StrategyStorageService.SaveLoginSettings / LoadLoginSettings)</summary>
    public class LoginSettings
    {
    }
}
