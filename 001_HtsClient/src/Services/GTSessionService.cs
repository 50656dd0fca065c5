/*
 * Talks to the account server through JSON POSTs that all share one static HttpClient and one
 * helper. PostAsync turns every response into either a parsed body or an error message, and the
 * public methods map that pair onto small result records. Only LoginAsync keeps state: on success
 * it stores the returned user, which makes IsLogIn true. The other calls are static and stateless.
 * Network failures, timeouts and unparsable replies all collapse into a single connection-error
 * message instead of throwing.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using HtsClient.Models.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HtsClient.Services
{
    /// <summary>
    /// GT 계정 서버. 인스턴스는 로그인 세션(LoginAsync, IsLogIn, CurrentUser)을,
    /// 정적 멤버는 세션 없는 호출(아이디 중복확인, 기존 계정 로그인, 회원가입, 아이디 찾기, 비밀번호 재설정)을 맡는다.
    /// 비밀번호는 서버로 가기 전에 한 번만 HashPassword로 변환한다(회원가입은 호출부가, 로그인·재설정은 여기서).
    /// </summary>
    public class GTSessionService
    {
        /// <summary>
        /// Created once for the process from ServerConfig.BaseUrl. The 15-second timeout surfaces
        /// as a TaskCanceledException, which PostAsync catches.
        /// </summary>
        private static readonly HttpClient _http = new()
        {
            BaseAddress = new Uri(Globals.ServerConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(15),
        };

        public record LoginResult(bool Success, string ErrorMessage);
        public record CheckIdResult(bool Exists, string? ErrorMessage);
        public record LegacyLoginResult(bool Success, string? ErrorMessage, BossUserEntity? User);
        public record ApiResult(bool Success, string? ErrorMessage);
        public record FindIdResult(bool Success, string? UserSn, string? UserId, string? ErrorMessage);

        /// <summary>로그인한 사용자 (서버가 준 그대로; 만료일은 표시만 한다)</summary>
        public class SessionUser
        {
            [JsonProperty("user_sn")]    public string  UserSn    { get; set; } = "";
            [JsonProperty("user_id")]    public string  UserId    { get; set; } = "";
            [JsonProperty("name")]       public string? Name      { get; set; }
            [JsonProperty("admin")]      public bool    Admin     { get; set; }
            [JsonProperty("expire_dtm")] public string? ExpireDtm { get; set; }
        }

        /// <summary>
        /// Set only by a successful LoginAsync; a failed login leaves any previous user in place.
        /// </summary>
        public SessionUser? CurrentUser { get; private set; }
        public bool IsLogIn => CurrentUser != null;

        public async Task<LoginResult> LoginAsync(string userId, string password)
        {
            // The password is hashed here, so callers pass plain text.
            var (body, error) = await PostAsync("/account/login",
                new { user_id = userId, password = HashPassword(password) });
            if (body == null) return new LoginResult(false, error!);

            // The whole success body is mapped onto SessionUser through its JsonProperty names;
            // missing fields keep their defaults.
            CurrentUser = body.ToObject<SessionUser>();
            return new LoginResult(true, "");
        }

        public static async Task<CheckIdResult> CheckUserIdAsync(string userId)
        {
            var (body, error) = await PostAsync("/account/check-id", new { user_id = userId });
            // A failed request also yields Exists false, so callers must check ErrorMessage to
            // tell "free" from "unknown".
            return new CheckIdResult(body?.Value<bool>("exists") ?? false, error);
        }

        /// <summary>기존(BOSS) 시스템 계정 확인: 비밀번호는 기존 시스템 방식대로 그대로 보낸다.</summary>
        public static async Task<LegacyLoginResult> LegacyLoginAsync(string userId, string password)
        {
            // Unlike the other calls, this sends the password without HashPassword.
            var (body, error) = await PostAsync("/account/legacy-login", new { user_id = userId, password });
            return body == null
                ? new LegacyLoginResult(false, error, null)
                : new LegacyLoginResult(true, null, body.ToObject<BossUserEntity>());
        }

        public static async Task<ApiResult> RegisterUserAsync(RegisterRequest request)
        {
            // The request is serialized as given; any hashing has to be done by the caller
            // beforehand.
            var (body, error) = await PostAsync("/account/register", request);
            return new ApiResult(body != null, error);
        }

        /// <summary>SHA-256, 소문자 16진수</summary>
        public static string HashPassword(string plain) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plain))).ToLowerInvariant();

        /// <summary>본인인증의 CI로 가입된 아이디를 찾는다.</summary>
        public static async Task<FindIdResult> FindIdAsync(CertResult? cert)
        {
            // Rejected locally, with no network call, when there is no certificate or its Ci is
            // empty.
            if (cert == null || string.IsNullOrEmpty(cert.Ci))
                return new FindIdResult(false, null, null, "본인인증 정보가 없습니다.");

            var (body, error) = await PostAsync("/account/find-id", new { ci = cert.Ci });
            return body == null
                ? new FindIdResult(false, null, null, error)
                : new FindIdResult(true, body.Value<string>("user_sn"), body.Value<string>("user_id"), null);
        }

        public static async Task<ApiResult> ResetPasswordAsync(string userSn, string newPassword)
        {
            var (body, error) = await PostAsync("/account/reset-password",
                new { user_sn = userSn, password = HashPassword(newPassword) });
            return new ApiResult(body != null, error);
        }

        /// <summary>JSON POST. 성공이면 (응답 본문, null), 실패면 (null, 오류 메시지).</summary>
        private static async Task<(JObject? Body, string? Error)> PostAsync(string path, object request)
        {
            // Only HTTP, cancellation and JSON errors are caught; any other exception reaches the
            // caller.
            try
            {
                using var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(path, content);
                var text = await response.Content.ReadAsStringAsync();
                // An empty reply becomes an empty object, so a success status with no body still
                // counts as success. A non-JSON reply throws JsonReaderException, a JsonException,
                // and is reported as a connection error.
                var json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                // For a failure status the server's "message" field is used when present;
                // otherwise, for example, status 500 gives the generic text ending in "(500)".
                return response.IsSuccessStatusCode
                    ? (json, null)
                    : (null, json.Value<string>("message") ?? $"서버 오류가 발생했습니다. ({(int)response.StatusCode})");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                return (null, "서버에 연결할 수 없습니다.");
            }
        }
    }
}
