namespace HtsClient.Globals
{
    /// <summary>
    /// 서버 주소. 환경 변수(HTS_SERVER_URL, HTS_PUSH_PORT, HTS_RELAY_URL)가 있으면 그 값을, 없으면 기본 주소를 쓴다.
    /// </summary>
    public static class ServerConfig
    {
        public static string BaseUrl { get; } =
            Environment.GetEnvironmentVariable("HTS_SERVER_URL") ?? "http://203.0.113.10:8080";

        /// <summary>전략 푸시(TCP) 호스트: REST 서버와 같은 호스트</summary>
        public static string PushHost => new Uri(BaseUrl).Host;

        public static int PushPort { get; } =
            int.TryParse(Environment.GetEnvironmentVariable("HTS_PUSH_PORT"), out var port) ? port : 9090;

        /// <summary>모바일 릴레이 서버</summary>
        public static string RelayUrl { get; } =
            Environment.GetEnvironmentVariable("HTS_RELAY_URL") ?? "http://203.0.113.10:5000";
    }
}
