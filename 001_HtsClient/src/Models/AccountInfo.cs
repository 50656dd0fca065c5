namespace HtsClient.Models
{
    /// <summary>증권 계좌 한 건</summary>
    public class AccountInfo
    {
        public string AccountNumber { get; set; } = string.Empty;
        public string AccountPassword { get; set; } = string.Empty;
        /// <summary>계좌 비밀번호 확인을 마친 계좌</summary>
        public bool IsLogin { get; set; }
    }
}
