using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SollaVan.App.Engine;
using SollaVan.App.Localization;
using SollaVan.App.Services;
using SollaVan.Core;

namespace SollaVan.Tests;

/// <summary>The program's parts that touch no WPF type, joined as App joins them. One class: Loc is shared.</summary>
public sealed class AppTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own World, and Dispose
    /// releases it afterwards.
    /// </summary>
    private readonly World _w = new();
    public void Dispose() => _w.Dispose();

    private CoreEngineAdapter Adapter() => new(_w.Options()) { GameDirectory = _w.Game };

    [Fact]
    public void Endpoints_take_arguments_and_allow_http_only_on_loopback()
    {
        // A patch URL ending in "/" gets manifest.json appended, and the API URL gains a trailing
        // slash. Both hosts are loopback, so plain http is allowed and a warning is set. The
        // --pubkey value does not reach PublicKeyOverride.
        var local = Endpoints.From(["--patch-url", "http://127.0.0.1:8480/pc/", "--api-url", "http://localhost:8480/api/launcher", "--pubkey", "AAAA"]);
        Assert.Equal("http://127.0.0.1:8480/pc/manifest.json", local.ManifestUrl);
        Assert.Equal("http://localhost:8480/api/launcher/", local.ApiBaseUrl);
        Assert.True(local.Overridden);
        Assert.NotNull(local.Warning);
        var o = local.ToOptions();
        Assert.False(o.RequireHttps);
        Assert.Null(o.PublicKeyOverride);

        Assert.True(Endpoints.From(["--patch-url", "http://127.0.0.1:8480/pc/manifest.json", "--api-url", "http://10.0.0.9/api/"]).ToOptions().RequireHttps);
    }

    [Fact]
    public void Settings_load_migrates_legacy_keys_once()
    {
        var path = Path.Combine(_w.Dir, "settings.json");
        // Both "language" and "Language" are present, and the loaded value is "de". With
        // RememberMe false the stored login is not kept, so Login loads empty.
        File.WriteAllText(path, """{"language":"tr","GameDirectory":"D:\\Oyun","Language":"de","OnPlay":7,"AutoUpdate":false,"RememberMe":false,"Login":"eski","other":1}""");

        var s = AppSettings.Load(path);

        Assert.Equal(("D:\\Oyun", "de", OnPlayAction.KeepOpen, false, ""), (s.GameDirectory, s.Language, s.OnPlay, s.AutoUpdate, s.Login));
        // Loading rewrites the file: legacy keys are dropped, the unknown key "other" survives,
        // and the new "on_launch" key is written.
        var saved = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Assert.False(saved.ContainsKey("GameDirectory") || saved.ContainsKey("Login"));
        Assert.Equal(1, (int)saved["other"]!);
        Assert.Equal("keep", (string?)saved["on_launch"]);
    }

    [Fact]
    public async Task Site_api_reads_news_and_status_and_answers_empty_on_failure()
    {
        _w.Http.Static[World.ApiBase + "news"] = Encoding.UTF8.GetBytes("""[{"title":"Yama: 2.1","shortTitle":"Yama","date":"2026-12-01","image":null,"url":"https://x/1"}]""");
        _w.Http.Static[World.ApiBase + "status"] = Encoding.UTF8.GetBytes("""{"online":true,"players":12,"channels":[{"id":1,"name":"CH1","online":true,"load":0.5,"players":12}],"history":[3,4]}""");
        var api = new SiteApi(_w.Options());

        Assert.Equal(new NewsItem("Yama: 2.1", "Yama", "2026-12-01", null, "https://x/1"), Assert.Single(await api.GetNewsAsync("tr")));
        var st = await api.GetStatusAsync();
        Assert.Equal((true, 12, new ChannelStatus(1, "CH1", true, 0.5, 12), 4), (st!.Online, st.Players, st.Channels[0], st.History[1]));

        // With nothing served every request fails, and the API answers with an empty list or null
        // instead of throwing.
        _w.Http.Static.Clear();
        Assert.Empty(await api.GetNewsAsync("tr"));
        Assert.Null(await api.GetStatusAsync());
        Assert.Null(await api.GetBytesAsync("https://x/none.png"));
    }

    [Fact]
    public async Task Adapter_updates_and_launches_the_game()
    {
        if (OperatingSystem.IsWindows()) return; // the stand-in exe is a shell script
        _w.Http.Api = (req, _) => req.RequestUri!.AbsolutePath.EndsWith("/ticket")
            ? FakeHttp.Json($$"""{"ticket":"{{new string('e', 64)}}","expires_in":60}""") : null;
        _w.Publish();
        using var a = Adapter();
        var exited = new TaskCompletionSource();
        a.GameExited += () => exited.TrySetResult();
        var phases = new List<EnginePhase>();
        // The list is locked in case Progress fires from more than one thread.
        a.Progress += p => { lock (phases) phases.Add(p.Phase); };

        await a.UpdateAsync(default);
        // 0b111_101_101 is mode 0755 (rwxr-xr-x), so the downloaded exe can be run.
        File.SetUnixFileMode(_w.GamePath("TelderenMT2.exe"), (UnixFileMode)0b111_101_101);
        var r = await a.LaunchAsync(default);

        Assert.Equal(new LaunchResult(true), r);
        Assert.Contains(EnginePhase.Downloading, phases);
        Assert.Equal(new string('e', 64), File.ReadAllText(_w.GamePath("telderen.lt")));
        // The 10 s delay caps the wait: if the game never exits, the delay wins and Assert.Same
        // fails instead of hanging.
        Assert.Same(exited.Task, await Task.WhenAny(exited.Task, Task.Delay(10000)));
    }

    [Fact]
    public async Task Adapter_reports_failures_in_the_players_language()
    {
        // The language set on Loc carries over between tests, so "en" is chosen here to make the
        // message text predictable.
        Loc.I.SetLanguage("en");
        _w.Publish();
        // With util.txt no longer served, the update fails with the file's path in the message.
        _w.Http.Static.Remove(World.Patch + "files/lib/util.txt");
        using var a = Adapter();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => a.UpdateAsync(default));
        Assert.StartsWith("Download failed (lib/util.txt)", ex.Message);

        // The ticket refusal's text becomes the launch result's message unchanged, even under
        // "en".
        _w.Http.Api = (req, _) => req.RequestUri!.AbsolutePath.EndsWith("/ticket")
            ? FakeHttp.Json("""{"message":"Bakım var."}""", HttpStatusCode.Forbidden) : null;
        _w.Http.Static[World.Patch + "files/lib/util.txt"] = Encoding.UTF8.GetBytes("lib util");
        await a.UpdateAsync(default);
        Assert.Equal(new LaunchResult(false, "Bakım var."), await a.LaunchAsync(default));
    }

    [Fact]
    public async Task Adapter_installs_the_servers_theme_and_a_forced_one()
    {
        var zip = CoreJobTests.Zip(("logo.png", "png"));
        var url = _w.Serve("tema2.zip", zip);
        _w.Publish(m => m["theme_packs"] = new JsonArray(new JsonObject { ["theme"] = 2, ["url"] = url, ["sha256"] = World.Sha(zip), ["version"] = "1" }));
        // The config sends the hash upper-cased, while the expected choice carries World.Sha(zip)
        // as is. Letter case alone must not reject the pack.
        _w.Http.Api = (req, _) => req.RequestUri!.AbsolutePath.EndsWith("/config")
            ? FakeHttp.Json(new JsonObject { ["theme"] = 2, ["theme_pack"] = new JsonObject { ["url"] = url, ["sha256"] = World.Sha(zip).ToUpperInvariant() } }.ToJsonString()) : null;
        using var a = Adapter();
        var cache = Path.Combine(_w.Dir, "themes");

        var c = await a.GetThemeAsync(cache, default);

        Assert.Equal(new ThemeChoice(2, Path.Combine(cache, ThemePackInstaller.FolderName(2, World.Sha(zip))), World.Sha(zip)), c);
        // A forced theme wins over the server's, and it comes with no folder and no hash.
        a.ForceTheme = 5;
        Assert.Equal(new ThemeChoice(5, null, null), await a.GetThemeAsync(cache, default));
    }

    [Fact]
    public async Task Adapter_registers_through_the_account_api()
    {
        // The login in the result comes from the server's answer, which lower-cases it here.
        _w.Http.Api = (req, body) => req.RequestUri!.AbsolutePath.EndsWith("/register")
            ? FakeHttp.Json($$"""{"ok":true,"login":"{{JsonNode.Parse(body)!["login"]!.GetValue<string>().ToLowerInvariant()}}"}""") : null;
        using var a = Adapter();
        var r = await a.RegisterAsync(new RegisterRequest("Ejderha", "secret1", "secret1", "a@b.c", "1234567", true), "tr", default);
        Assert.Equal(new RegisterResult(true, Login: "ejderha"), r);
    }

    [Fact]
    public void Loc_formats_in_the_languages_culture_and_falls_back()
    {
        // xUnit runs a class's tests one after another, so these language switches do not race
        // each other.
        Loc.I.SetLanguage("tr");
        Assert.Equal("Kanal 3", Loc.I.F("ch.name", 3));
        // A key with no text comes back as the key itself.
        Assert.Equal("reg.err.nope", Loc.I["reg.err.nope"]);
        Loc.I.SetLanguage("de");
        // Under "de" the channel label is the English text, while numbers follow German grouping:
        // 1234 with N0 gives "1.234".
        Assert.Equal(("de", "Channel 3", "1.234"), (Loc.I.Lang, Loc.I.F("ch.name", 3), 1234.ToString("N0", Loc.I.Culture)));
        Loc.I.SetLanguage("xx");
        // An unknown language falls back to "en".
        Assert.Equal("en", Loc.I.Lang);
    }
}
