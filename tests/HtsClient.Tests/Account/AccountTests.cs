/*
 * Tests the account server end to end through the session service, covering sign-up, login, the
 * duplicate-id check, finding an id by identity verification, password reset, notices, and the
 * updater's self-patch. Registration and lookups are static calls. Login state and the current
 * user live on a session instance, so each login test creates its own. Every test makes a fresh
 * user id so reruns against the shared server fixture do not collide. The fixture's updates
 * directory is the folder the patch test serves files from.
 */
using HtsClient.Models.Auth;
using HtsClient.Services;
using HtsClient.ViewModels;

namespace HtsClient.Tests.Account;

/// <summary>
/// The account server as GTSessionService reaches it. The view models set their busy flags through WPF's
/// CommandManager, so the calls they make are made here directly, with the request built as SubmitAsync builds it.
/// </summary>
[Collection("server")]
public class AccountTests(ServerFixture server)
{
    /// <summary>
    /// The id is "t" plus the first 10 hex digits of a GUID, giving an 11-character id such as
    /// "t3f9a0c1b2d", unique per call.
    /// </summary>
    static string NewId() => "t" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// The password is hashed here before sending. The ci defaults to empty, so plain sign-ups
    /// carry no verification identity; only the find-id test passes one.
    /// </summary>
    static Task<GTSessionService.ApiResult> SignUp(string userId, string password, string ci = "") =>
        GTSessionService.RegisterUserAsync(new RegisterRequest
        {
            SystemCode = "SYS001", UserId = userId, Password = GTSessionService.HashPassword(password),
            Name = "홍길동", AllowTerms = true, Ci = ci,
        });

    [Fact]
    public async Task Sign_up_then_log_in_only_with_the_right_password()
    {
        var id = NewId();
        Assert.True((await SignUp(id, "pass123!")).Success);

        var session = new GTSessionService();
        // The wrong password differs from the registered one by a single character. The failure
        // must carry a non-empty message and leave the session logged out.
        var wrong = await session.LoginAsync(id, "pass123?");
        Assert.False(wrong.Success);
        Assert.NotEmpty(wrong.ErrorMessage);
        Assert.False(session.IsLogIn);

        // The same session instance is reused, so an earlier failed attempt must not block the
        // correct one.
        Assert.True((await session.LoginAsync(id, "pass123!")).Success);
        Assert.True(session.IsLogIn);
        Assert.Equal("홍길동", session.CurrentUser!.Name);
        Assert.False(session.CurrentUser.Admin);
        Assert.NotNull(session.CurrentUser.ExpireDtm);
    }

    [Fact]
    public async Task An_id_already_taken_is_reported_and_refused()
    {
        var id = NewId();
        // This check runs before registration, so a stale id on the server would fail here instead
        // of passing the later check by accident.
        Assert.False((await GTSessionService.CheckUserIdAsync(id)).Exists);
        await SignUp(id, "pass123!");

        var check = await GTSessionService.CheckUserIdAsync(id);
        Assert.True(check.Exists);
        // A null ErrorMessage shows the "exists" answer came from a successful lookup and not from
        // a failed call.
        Assert.Null(check.ErrorMessage);
        // A second registration with the same id is refused even though the password differs.
        var again = await SignUp(id, "other123!");
        Assert.False(again.Success);
        Assert.NotNull(again.ErrorMessage);
    }

    [Fact]
    public async Task Find_the_id_by_verification_and_reset_the_password()
    {
        var id = NewId();
        var ci = "CI-" + id;
        var register = new RegisterViewModel();
        // The raw phone digits come back hyphenated 3-4-4 ("01012345678" becomes "010-1234-5678").
        // The ci is built from the id, so it is unique per run and is forwarded to sign-up through
        // CertData.
        register.CompleteVerification($$"""{"name":"홍길동","phone":"01012345678","ci":"{{ci}}","di":null,"certified_at":1700000000}""");
        Assert.Equal("010-1234-5678", register.CertPhone);
        await SignUp(id, "old123!!", register.CertData!.Ci);

        Assert.False((await GTSessionService.FindIdAsync(null)).Success);
        // The lookup is given only name and ci. It returns the user id plus the UserSn that the
        // password reset is keyed by.
        var found = await GTSessionService.FindIdAsync(CertResult.FromJson($$"""{"name":"홍길동","ci":"{{ci}}"}"""));
        Assert.True(found.Success);
        Assert.Equal(id, found.UserId);

        Assert.True((await GTSessionService.ResetPasswordAsync(found.UserSn!, "new123!!")).Success);
        var session = new GTSessionService();
        // After the reset the old password must fail and the new one succeed on the same session.
        Assert.False((await session.LoginAsync(id, "old123!!")).Success);
        Assert.True((await session.LoginAsync(id, "new123!!")).Success);
    }

    [Fact]
    public async Task Notices_come_back_for_the_system_code()
    {
        var notices = await NoticeApiService.GetNoticesAsync("SYS001");
        Assert.NotEmpty(notices!);
        // Every returned notice must list the requested system code and have a title.
        Assert.All(notices!, n => Assert.Contains("SYS001", n.SystemCodes));
        Assert.All(notices!, n => Assert.NotEmpty(n.Title));
    }

    [Fact]
    public async Task Updater_self_patch_downloads_only_files_whose_crc_differs()
    {
        const string version = "0.0.7"; // below the updater versions other tests publish as latest
        // Files are served from updater/<version>/patchtest under the updates directory, and the
        // patch mirrors them into patchtest under the app base directory.
        var served = Path.Combine(server.UpdatesDir, "updater", version, "patchtest");
        Directory.CreateDirectory(served);
        // There are three cases: same.txt is identical locally, changed.txt differs, and
        // missing.txt is absent locally.
        File.WriteAllText(Path.Combine(served, "same.txt"), "same");
        File.WriteAllText(Path.Combine(served, "changed.txt"), "server");
        File.WriteAllText(Path.Combine(served, "missing.txt"), "missing");

        var local = Path.Combine(AppContext.BaseDirectory, "patchtest");
        var versionFile = Path.Combine(AppContext.BaseDirectory, "updater_version.txt");
        Directory.CreateDirectory(local);
        try
        {
            File.WriteAllText(Path.Combine(local, "same.txt"), "same");
            File.WriteAllText(Path.Combine(local, "changed.txt"), "local");
            var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // same.txt gets a fixed old timestamp so any rewrite would show as a changed
            // last-write time; an unchanged timestamp proves a matching CRC skipped it.
            File.SetLastWriteTimeUtc(Path.Combine(local, "same.txt"), old);

            await UpdaterPatchService.CheckAndPatchAsync(version);

            Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(local, "same.txt")));
            Assert.Equal("server", File.ReadAllText(Path.Combine(local, "changed.txt")));
            Assert.Equal("missing", File.ReadAllText(Path.Combine(local, "missing.txt")));
            // After patching, updater_version.txt in the base directory records the patched
            // version.
            Assert.Equal(version, File.ReadAllText(versionFile));
        }
        finally
        {
            // The local folder and version file are removed even on failure, so reruns start from
            // the same state.
            Directory.Delete(local, true);
            File.Delete(versionFile);
        }
    }
}
