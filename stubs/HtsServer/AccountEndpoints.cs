// Stand-in for the maker's GT account server that GTSessionService and NoticeApiService call: sign-up, ID check,
// login, the older (BOSS) system's login for account migration, find ID by the verified identity (CI), password
// reset, and service notices by system code. Everything is kept in memory. It checks only what a sign-in needs
// (ID and password match, ID not taken); a new account's expiry date is its sign-up day (no paid period).
using System.Text.Json.Nodes;

namespace HtsServer;

public static class AccountEndpoints
{
    sealed class User
    {
        public required string UserSn, UserId, PasswordHash, Name;
        public bool Admin;
        public string? ExpireDtm, Ci;
    }

    record BossUser(string Username, string Password, string Name, string? Email, string PhoneNumber,
        DateTime BirthDay, string Gender, string? Memo, bool IsAdmin);

    // a notice, with the key names of the client's NoticeData
    record Notice(string notice_sn, string[] system_codes, string title, string content, bool emergency,
        string? start_dtm, string? end_dtm, string crt_dtm);

    public static void Map(WebApplication app)
    {
        var users = new List<User>();

        // users of the older (BOSS) system, for the legacy login
        var bossUsers = new List<BossUser>
        {
            new("boss01", "boss1234!", "김기존", "boss01@naver.com", "01011112222", new DateTime(1980, 3, 1), "M", null, false),
            new("bossadmin", "admin1234!", "이관리", null, "01033334444", new DateTime(1975, 12, 24), "F", "운영자", true),
        };

        var created = DateTime.UtcNow.AddHours(9).ToString("yyyy-MM-dd HH:mm:ss");
        var notices = new List<Notice>
        {
            new("N0001", ["SYS001"], "서비스 점검 안내", "매주 일요일 02:00 ~ 06:00 서버 점검이 있습니다.", false, null, null, created),
            new("N0002", ["SYS001", "SYS002"], "개인정보 처리방침 개정", "개인정보 처리방침이 개정되었습니다.", false, null, null, created),
            new("N0003", ["SYS002"], "모바일 앱 업데이트", "최신 버전으로 업데이트해 주세요.", true, null, null, created),
        };

        static string S(JsonObject body, string key) => body[key]?.GetValue<string>() ?? "";
        static IResult Fail(int status, string message) => Results.Json(new { message }, statusCode: status);

        app.MapPost("/account/check-id", (JsonObject body) =>
        {
            lock (users) return Results.Json(new { exists = users.Any(u => u.UserId == S(body, "user_id")) });
        });

        app.MapPost("/account/register", (JsonObject body) =>
        {
            lock (users)
            {
                var userId = S(body, "user_id");
                if (users.Any(u => u.UserId == userId)) return Fail(409, "이미 사용 중인 아이디입니다.");
                var user = new User
                {
                    UserSn = $"U{users.Count + 1:D6}", UserId = userId, PasswordHash = S(body, "password"),
                    Name = S(body, "name"), Admin = body["admin"]?.GetValue<bool>() ?? false,
                    ExpireDtm = DateTime.UtcNow.AddHours(9).ToString("yyyy-MM-dd"), Ci = S(body, "ci"),
                };
                users.Add(user);
                return Results.Json(new { user_sn = user.UserSn });
            }
        });

        app.MapPost("/account/login", (JsonObject body) =>
        {
            lock (users)
            {
                var user = users.FirstOrDefault(u => u.UserId == S(body, "user_id") && u.PasswordHash == S(body, "password"));
                return user is null
                    ? Fail(401, "아이디 또는 비밀번호가 올바르지 않습니다.")
                    : Results.Json(new { user_sn = user.UserSn, user_id = user.UserId, name = user.Name,
                        admin = user.Admin, expire_dtm = user.ExpireDtm });
            }
        });

        app.MapPost("/account/legacy-login", (JsonObject body) =>
        {
            var boss = bossUsers.FirstOrDefault(u => u.Username == S(body, "user_id") && u.Password == S(body, "password"));
            return boss is null
                ? Fail(401, "기존 계정의 아이디 또는 비밀번호가 올바르지 않습니다.")
                : Results.Json(new { boss.Username, boss.Name, boss.Email, boss.PhoneNumber, boss.BirthDay,
                    boss.Gender, boss.Memo, boss.IsAdmin });
        });

        app.MapPost("/account/find-id", (JsonObject body) =>
        {
            lock (users)
            {
                var ci = S(body, "ci");
                var user = users.FirstOrDefault(u => ci != "" && u.Ci == ci);
                return user is null
                    ? Fail(404, "본인인증 정보로 가입된 아이디가 없습니다.")
                    : Results.Json(new { user_sn = user.UserSn, user_id = user.UserId });
            }
        });

        app.MapPost("/account/reset-password", (JsonObject body) =>
        {
            lock (users)
            {
                var user = users.FirstOrDefault(u => u.UserSn == S(body, "user_sn"));
                if (user is null) return Fail(404, "사용자를 찾을 수 없습니다.");
                user.PasswordHash = S(body, "password");
                return Results.Json(new { });
            }
        });

        app.MapGet("/notices", (string system_code) =>
            Results.Json(notices.Where(n => n.system_codes.Contains(system_code))));
    }
}
