namespace HtsClient.Models.Auth
{
    /// <summary>기존(BOSS) 시스템의 사용자 정보: 계정 이관 때 레거시 로그인 응답으로 받는다.</summary>
    public class BossUserEntity
    {
        public string   Username    { get; set; } = "";
        public string   Name        { get; set; } = "";
        public string?  Email       { get; set; }
        public string   PhoneNumber { get; set; } = "";
        public DateTime BirthDay    { get; set; }
        public string   Gender      { get; set; } = "";
        public string?  Memo        { get; set; }
        public bool     IsAdmin     { get; set; }
    }
}
