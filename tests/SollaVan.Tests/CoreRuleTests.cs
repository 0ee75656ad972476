using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using SollaVan.Core;

namespace SollaVan.Tests;

/// <summary>The rules and error paths the core's jobs rest on.</summary>
public sealed class CoreRuleTests : IDisposable
{
    private readonly World _w = new();
    public void Dispose() => _w.Dispose();

    /// <summary>
    /// Size and hash are filler, since the rules tested with this helper look only at the path.
    /// </summary>
    private static void AddFile(JsonObject m, string path, bool critical = false)
        => m["files"]!.AsArray().Add(new JsonObject { ["path"] = path, ["size"] = 1, ["sha256"] = new string('b', 64), ["critical"] = critical });

    private Manifest Parse(Action<JsonObject> edit, bool requireHttps = true)
    {
        var m = _w.BuildManifest();
        edit(m);
        var bytes = Encoding.UTF8.GetBytes(m.ToJsonString());
        // The edited manifest is signed with World's key, so only content rules can refuse it.
        // Convert.ToHexString gives upper-case hex, sent as ASCII bytes.
        return ManifestClient.VerifyAndParse(bytes, Encoding.ASCII.GetBytes(Convert.ToHexString(_w.Sign(bytes))), _w.PublicKey, requireHttps);
    }

    /// <summary>
    /// Each path must be refused: leaving the folder, absolute or drive paths, empty or "."
    /// segments, characters Windows forbids, a trailing dot or space, and device names even with an
    /// extension. The same holds for the _karantina and .telderen folders in any letter case, the
    /// ticket file telderen.lt, and a case-only duplicate of pack/root.txt.
    /// </summary>
    [Theory]
    [InlineData("../x.txt")]
    [InlineData("/abs.txt")]
    [InlineData("C:/x.txt")]
    [InlineData("pack//x.txt")]
    [InlineData("pack/./x.txt")]
    [InlineData("pack/a|b.txt")]
    [InlineData("pack/x.")]
    [InlineData("pack/x ")]
    [InlineData("pack/con.txt")]
    [InlineData("LPT1")]
    [InlineData("pack/a\u0001.txt")]
    [InlineData("_karantina/x.txt")]
    [InlineData(".TELDEREN/x.txt")]
    [InlineData("telderen.lt")]
    [InlineData("PACK/root.txt")]
    public void Manifest_refuses_unsafe_reserved_and_duplicate_paths(string path)
        => Assert.Equal(LauncherErrorCode.ManifestInvalid,
            Assert.Throws<LauncherException>(() => Parse(m => AddFile(m, path))).Code);

    [Theory]
    [InlineData("exe_not_critical", LauncherErrorCode.ManifestInvalid)]
    [InlineData("exe_missing", LauncherErrorCode.ManifestInvalid)]
    [InlineData("digest", LauncherErrorCode.ManifestInvalid)]
    [InlineData("schema", LauncherErrorCode.ManifestSchemaUnsupported)]
    [InlineData("http_base", LauncherErrorCode.ManifestInvalid)]
    [InlineData("default_collides", LauncherErrorCode.ManifestInvalid)]
    public void Manifest_refuses_inconsistent_content(string what, LauncherErrorCode code)
    {
        var ex = Assert.Throws<LauncherException>(() => Parse(m =>
        {
            switch (what)
            {
                // The exe's row must be critical.
                case "exe_not_critical": m["files"]![0]!["critical"] = false; m.Remove("critical_digest"); break;
                // exe must name a file the manifest lists.
                case "exe_missing": m["exe"] = "Oyun.exe"; break;
                // A critical_digest that does not match the critical files is refused.
                case "digest": m["critical_digest"] = new string('0', 64); break;
                // An unknown schema gets its own code, so a newer format is told apart from a
                // broken one.
                case "schema": m["schema"] = 2; break;
                // base_url must be https while requireHttps is on, which is Parse's default.
                case "http_base": m["base_url"] = "http://patch.test/pc/files/"; break;
                // A default may not share its path with a listed file.
                case "default_collides": m["defaults"]![0]!["path"] = "readme.txt"; break;
            }
        }));
        Assert.Equal(code, ex.Code);
    }

    [Fact]
    public void Manifest_normalizes_backslashes_and_trailing_slashes()
    {
        // Backslashes become "/", and a trailing slash on a directory is dropped.
        var m = Parse(j => { AddFile(j, "pack\\sub\\x.txt"); j["dirs"] = new JsonArray("moduller/"); });
        Assert.Contains(m.Files, f => f.Path == "pack/sub/x.txt");
        Assert.Equal("moduller", Assert.Single(m.Dirs!));
    }

    [Fact]
    public async Task Manifest_with_a_bad_signature_or_insecure_address_is_refused()
    {
        _w.Publish();
        // The served manifest is changed after signing (2.1.0 to 2.1.1), while the old signature
        // stays.
        _w.Http.Static[World.Patch + "manifest.json"] = Encoding.UTF8.GetBytes(_w.BuildManifest().ToJsonString().Replace("2.1.0", "2.1.1"));
        using (var e = _w.Engine())
            Assert.Equal(LauncherErrorCode.SignatureInvalid, (await Assert.ThrowsAsync<LauncherException>(() => e.CheckAsync())).Code);

        var o = _w.Options();
        // An http manifest address is refused under the default options.
        o.ManifestUrl = "http://patch.test/pc/manifest.json";
        using var insecure = new UpdateEngine(o);
        Assert.Equal(LauncherErrorCode.InsecureUrl, (await Assert.ThrowsAsync<LauncherException>(() => insecure.CheckAsync())).Code);
    }

    [Fact]
    public async Task Play_shows_the_servers_refusal_and_leaves_no_ticket()
    {
        _w.Http.Api = (req, _) => req.RequestUri!.AbsolutePath.EndsWith("/ticket")
            ? FakeHttp.Json("""{"message":"Sunucu bakımda."}""", HttpStatusCode.Forbidden) : null;
        _w.Publish();
        using var e = _w.Engine();
        await e.InstallAsync(_w.Game);

        var ex = await Assert.ThrowsAsync<LauncherException>(() => e.PlayAsync());

        Assert.Equal(LauncherErrorCode.LoginFailed, ex.Code);
        // The server's message is shown as is, even when English is asked for.
        Assert.Equal("Sunucu bakımda.", ex.GetUserMessage("en"));
        // A refused ticket leaves no telderen.lt behind.
        Assert.False(File.Exists(_w.GamePath("telderen.lt")));
    }

    [Fact]
    public async Task Play_refuses_a_launcher_below_min_launcher_before_touching_files()
    {
        _w.Publish(m => m["min_launcher"] = "5.0");
        using var e = _w.Engine();
        Assert.Equal(LauncherErrorCode.LauncherTooOld, (await Assert.ThrowsAsync<LauncherException>(() => e.PlayAsync())).Code);
        // The game folder is never created, so the version check runs before any install step.
        Assert.False(Directory.Exists(_w.Game));
    }

    [Fact]
    public async Task Api_faults_become_server_errors()
    {
        // A 502 from the API is reported as ServerError.
        _w.Http.Api = (_, _) => new HttpResponseMessage(HttpStatusCode.BadGateway);
        using var e = _w.Engine();
        Assert.Equal(LauncherErrorCode.ServerError, (await Assert.ThrowsAsync<LauncherException>(() => e.Config.GetAsync(default))).Code);
    }

    [Fact]
    public async Task Repair_stops_on_corrupt_or_missing_downloads()
    {
        _w.Publish();
        // The served body differs from its signed hash, so install stops with HashMismatch.
        _w.Http.Static[World.Patch + "files/pack/root.txt"] = Encoding.UTF8.GetBytes("pack r00t");
        using (var e = _w.Engine())
            Assert.Equal(LauncherErrorCode.HashMismatch, (await Assert.ThrowsAsync<LauncherException>(() => e.InstallAsync(_w.Game))).Code);

        // With the file gone, repair fails with DownloadFailed and names the file in FilePath.
        _w.Http.Static.Remove(World.Patch + "files/pack/root.txt");
        using var e2 = _w.Engine();
        var ex = await Assert.ThrowsAsync<LauncherException>(() => e2.RepairAsync(full: false));
        Assert.Equal(LauncherErrorCode.DownloadFailed, ex.Code);
        Assert.Equal("pack/root.txt", ex.FilePath);
    }

    [Fact]
    public async Task Downloads_retry_busy_answers_and_stalls()
    {
        _w.Publish();
        int busy = 0, stalled = 0;
        _w.Http.Api = (req, _) =>
            req.RequestUri!.AbsolutePath.EndsWith("/lib/util.txt") && Interlocked.Increment(ref busy) == 1
                ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
            : req.RequestUri!.AbsolutePath.EndsWith("/readme.txt") && Interlocked.Increment(ref stalled) == 1
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new System.IO.Pipelines.Pipe().Reader.AsStream()) }
            : null;
        var o = _w.Options();
        // The 200 ms stall limit is what ends the silent readme body.
        o.StallTimeout = TimeSpan.FromMilliseconds(200);
        using var e = new UpdateEngine(o) { InstallUserFonts = false };

        var r = await e.InstallAsync(_w.Game);

        Assert.True(r.After.CanLaunch);
        Assert.Equal(("lib util", "readme"), (File.ReadAllText(_w.GamePath("lib/util.txt")), File.ReadAllText(_w.GamePath("readme.txt"))));
        // Each file was requested exactly twice: one failure, then one retry.
        Assert.Equal((2, 2), (busy, stalled));
    }

    [Fact]
    public async Task Quick_verify_becomes_full_once_the_interval_has_passed()
    {
        _w.Publish();
        var o = _w.Options();
        // With a zero interval every quick verify is overdue and rehashes, so the same-size,
        // same-mtime edit is caught.
        o.FullVerifyInterval = TimeSpan.Zero;
        using var e = new UpdateEngine(o) { InstallUserFonts = false };
        await e.InstallAsync(_w.Game);
        var items = _w.GamePath("pack/items.txt");
        var mtime = File.GetLastWriteTimeUtc(items);
        File.WriteAllText(items, "items v2");
        File.SetLastWriteTimeUtc(items, mtime);

        var v = await e.VerifyAsync(full: false);

        Assert.Equal(FileState.HashMismatch, Assert.Single(v.Issues).State);
    }

    [Fact]
    public async Task Theme_pack_is_refused_unless_signed_matching_and_inside_its_folder()
    {
        var evil = CoreJobTests.Zip(("../evil.png", "x"));
        var url = _w.Serve("evil.zip", evil);
        _w.Publish(m => m["theme_packs"] = new JsonArray(new JsonObject { ["theme"] = 2, ["url"] = url, ["sha256"] = World.Sha(evil), ["version"] = "1" }));
        using var e = _w.Engine();
        var m = (await e.CheckAsync()).Manifest;
        var root = Path.Combine(_w.Dir, "themes");
        LauncherConfig Cfg(string sha) => new() { Theme = 2, ThemePack = new ThemePackRef { Url = url, Sha256 = sha } };

        Assert.Equal(LauncherErrorCode.SignatureInvalid,
            (await Assert.ThrowsAsync<LauncherException>(() => e.Themes.EnsureAsync(m, Cfg(new string('d', 64)), root))).Code);
        Assert.Equal(LauncherErrorCode.ManifestInvalid,
            (await Assert.ThrowsAsync<LauncherException>(() => e.Themes.EnsureAsync(m, Cfg(World.Sha(evil)), root))).Code);
        Assert.False(File.Exists(Path.Combine(_w.Dir, "evil.png")));
        // The URL now serves bytes other than the signed hash, which gives HashMismatch.
        _w.Http.Static[url] = CoreJobTests.Zip(("a.png", "other"));
        Assert.Equal(LauncherErrorCode.HashMismatch,
            (await Assert.ThrowsAsync<LauncherException>(() => e.Themes.EnsureAsync(m, Cfg(World.Sha(evil)), root))).Code);
    }

    [Fact]
    public async Task Self_update_with_a_wrong_hash_leaves_the_launcher_untouched()
    {
        var url = _w.Serve("l.exe", Encoding.UTF8.GetBytes("tampered"));
        // The manifest signs the hash of "launcher v2", while the URL serves "tampered".
        _w.Publish(m => m["launcher"] = new JsonObject { ["version"] = "2.0.0", ["url"] = url, ["sha256"] = World.Sha("launcher v2") });
        using var e = _w.Engine();
        var target = Path.Combine(_w.Dir, "TelderenMT2.exe");
        File.WriteAllText(target, "launcher v1");
        var m = (await e.CheckAsync()).Manifest;

        var ex = await Assert.ThrowsAsync<LauncherException>(() => e.SelfUpdater.UpdateAsync(m, null, default, false, target));

        Assert.Equal(LauncherErrorCode.SelfUpdateFailed, ex.Code);
        Assert.Equal("launcher v1", File.ReadAllText(target));
        // Only the target matches TelderenMT2*, so no .old copy or other leftover with that prefix
        // remains.
        Assert.Equal(new[] { target }, Directory.GetFiles(_w.Dir, "TelderenMT2*"));
    }

    /// <summary>
    /// Each row breaks one field. The second row breaks every field, yet only login is reported.
    /// The rejected values are the logins "ab1" and "ejder_ha", the password "12345", a mismatched
    /// confirmation, emails with two @, an empty local part or no dot in the domain, a social value
    /// containing a letter, and an unticked accept. Validate returns null for the last row.
    /// </summary>
    [Theory]
    [InlineData("ab1", "secret1", "secret1", "a@b.c", "1234567", true, "login_invalid", "login")]
    [InlineData("ejder_ha", "x", "y", "bad", "1", false, "login_invalid", "login")]
    [InlineData("ejderha", "12345", "12345", "a@b.c", "1234567", true, "password_invalid", "password")]
    [InlineData("ejderha", "secret1", "secret2", "a@b.c", "1234567", true, "password_mismatch", "password2")]
    [InlineData("ejderha", "secret1", "secret1", "a@b@c.d", "1234567", true, "email_invalid", "email")]
    [InlineData("ejderha", "secret1", "secret1", "@b.c", "1234567", true, "email_invalid", "email")]
    [InlineData("ejderha", "secret1", "secret1", "a@bc", "1234567", true, "email_invalid", "email")]
    [InlineData("ejderha", "secret1", "secret1", "a@b.c", "123456a", true, "social_invalid", "social")]
    [InlineData("ejderha", "secret1", "secret1", "a@b.c", "1234567", false, "accept_required", "accept")]
    [InlineData("Ejderha07", "secret1", "secret1", "a@b.c", "1234567", true, null, null)]
    public void Registration_rules_report_the_first_failing_field(string login, string pw, string pw2, string email, string social, bool accept, string? code, string? field)
    {
        var r = AccountClient.Validate(new RegisterRequest(login, pw, pw2, email, social, accept));
        Assert.Equal((code, field), (r?.Code, r?.Field));
    }
}
