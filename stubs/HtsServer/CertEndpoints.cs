// Stand-in for the phone identity-verification provider that RegisterWindow and FindAccountWindow open in WebView2.
// GET /cert is a form for the person's details; POST /cert returns the details entered as the verification result,
// in the keys CertResult.FromJson reads (certified_at in Unix seconds), and the page hands that JSON to the window
// (chrome.webview.postMessage). It verifies nothing: CI and DI are derived from the name, birthday and phone, so the
// same details always give the same CI, which is what find-ID looks up.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace HtsServer;

public static class CertEndpoints
{
    const string Page = """
        <!DOCTYPE html>
        <html lang="ko"><head><meta charset="utf-8"><title>휴대폰 본인인증</title></head>
        <body style="font-family:sans-serif;margin:24px">
        <h3>휴대폰 본인인증</h3>
        <form id="cert">
          <p>이름<br><input name="name"></p>
          <p>생년월일<br><input name="birthday" type="date"></p>
          <p>성별<br><select name="gender"><option value="M">남</option><option value="F">여</option></select></p>
          <p>통신사<br><select name="carrier"><option>SKT</option><option>KT</option><option>LGU+</option></select></p>
          <p>휴대폰 번호<br><input name="phone" placeholder="01012345678"></p>
          <p><label><input name="foreigner" type="checkbox"> 외국인</label></p>
          <button>인증</button>
        </form>
        <pre id="result"></pre>
        <script>
        document.getElementById('cert').onsubmit = async e => {
          e.preventDefault();
          const data = Object.fromEntries(new FormData(e.target));
          data.foreigner = e.target.foreigner.checked;
          const response = await fetch('/cert', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(data) });
          const json = await response.text();
          document.getElementById('result').textContent = json;
          window.chrome?.webview?.postMessage(json);
          e.target.reset();
        };
        </script>
        </body></html>
        """;

    public static void Map(WebApplication app)
    {
        app.MapGet("/cert", () => Results.Content(Page, "text/html; charset=utf-8"));

        app.MapPost("/cert", (JsonObject body) =>
        {
            string S(string key) => body[key]?.GetValue<string>() ?? "";
            var name = S("name");
            var birthday = S("birthday");
            var phone = new string(S("phone").Where(char.IsAsciiDigit).ToArray());
            string Hash(string kind) =>
                Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes($"{kind}|{name}|{birthday}|{phone}")));
            var now = DateTimeOffset.UtcNow;
            return Results.Json(new
            {
                name, birthday, phone,
                gender = S("gender"),
                foreigner = body["foreigner"]?.GetValue<bool>() ?? false,
                merchant_uid = $"mid_{now.ToUnixTimeMilliseconds()}",
                imp_uid = $"imp_{Guid.NewGuid():N}"[..16],
                carrier = S("carrier"),
                ci = Hash("ci"),
                di = Hash("di"),
                certified_at = now.ToUnixTimeSeconds(),
            });
        });
    }
}
