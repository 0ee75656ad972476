using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SollaVan.Core;

namespace SollaVan.Tests;

/// <summary>One test per job of the core, through UpdateEngine as the program joins it.</summary>
public sealed class CoreJobTests : IDisposable
{
    private readonly World _w = new();
    public void Dispose() => _w.Dispose();

    /// <summary>
    /// Publishes the default manifest and installs into the game folder. The caller owns the
    /// returned engine and disposes it.
    /// </summary>
    private async Task<UpdateEngine> InstalledAsync()
    {
        _w.Publish();
        var e = _w.Engine();
        await e.InstallAsync(_w.Game);
        return e;
    }

    [Fact]
    public async Task Check_reads_signed_manifest_and_offers_launcher_update()
    {
        // The launcher entry is offered as available but not required. Its file is never fetched
        // here.
        _w.Publish(m => m["launcher"] = new JsonObject { ["version"] = "1.2.0", ["url"] = World.Patch + "l.exe", ["sha256"] = new string('a', 64) });
        using var e = _w.Engine();
        var c = await e.CheckAsync();
        Assert.Equal("2.1.0", c.GameVersion);
        Assert.False(c.IsInstalled);
        Assert.True(c.LauncherUpdate!.Available);
        Assert.False(c.LauncherUpdate.Required);
        // TotalSize counts the defaults too: every file body plus 9 bytes for the "WIDTH 800"
        // config.cfg.
        Assert.Equal(_w.Files.Values.Sum(f => f.Body.Length) + "WIDTH 800".Length, c.TotalSize);
    }

    [Fact]
    public async Task Install_into_empty_folder_fetches_files_defaults_and_dirs()
    {
        using var e = await InstalledAsync();
        foreach (var (p, f) in _w.Files) Assert.Equal(f.Body, File.ReadAllText(_w.GamePath(p)));
        // Install also writes the default config.cfg and creates the manifest's directories, not
        // only the listed files.
        Assert.Equal("WIDTH 800", File.ReadAllText(_w.GamePath("config.cfg")));
        Assert.True(Directory.Exists(_w.GamePath("screenshot")));
        Assert.True((await e.CheckAsync()).IsInstalled);
    }

    [Fact]
    public async Task Verify_reports_each_state_extra_files_and_uses_the_cache_only_when_quick()
    {
        using var e = await InstalledAsync();
        File.Delete(_w.GamePath("lib/util.txt"));
        File.WriteAllText(_w.GamePath("readme.txt"), "readme, but longer");
        File.WriteAllText(_w.GamePath("pack/extra.txt"), "foreign");
        File.Delete(_w.GamePath("config.cfg"));
        // Same size, old mtime restored: a quick verify trusts the cache, a full one rehashes.
        var items = _w.GamePath("pack/items.txt");
        var mtime = File.GetLastWriteTimeUtc(items);
        File.WriteAllText(items, "items v2");
        File.SetLastWriteTimeUtc(items, mtime);

        var quick = await e.VerifyAsync(full: false);
        // Quick verify sees the missing file and the size change but not pack/items.txt. Extra
        // files and missing defaults are reported apart from Issues.
        Assert.Equal(new[] { ("lib/util.txt", FileState.Missing), ("readme.txt", FileState.SizeMismatch) },
            quick.Issues.Select(i => (i.File.Path, i.State)).OrderBy(x => x.Path));
        Assert.False(quick.CanLaunch);
        Assert.Equal(new[] { "pack/extra.txt" }, quick.ExtraFiles);
        Assert.Equal("config.cfg", Assert.Single(quick.MissingDefaults).Path);
        // 8 bytes ("lib util") + 6 ("readme") + 9 ("WIDTH 800") = 23. The oversized readme counts
        // at its manifest size.
        Assert.Equal("lib util".Length + "readme".Length + "WIDTH 800".Length, quick.BytesToDownload);

        var full = await e.VerifyAsync(full: true);
        Assert.Contains(full.Issues, i => i.File.Path == "pack/items.txt" && i.State == FileState.HashMismatch);
    }

    [Fact]
    public async Task Repair_quarantines_extras_resumes_parts_and_restores_defaults()
    {
        using var e = await InstalledAsync();
        File.WriteAllText(_w.GamePath("pack/extra.txt"), "foreign");
        File.Delete(_w.GamePath("config.cfg"));
        Directory.Delete(_w.GamePath("screenshot"));
        File.Delete(_w.GamePath("pack/root.txt"));
        // A part file left by an interrupted download: the first 4 bytes of "pack root".
        var m = e.Manifest!;
        var row = m.Files.Single(f => f.Path == "pack/root.txt");
        // The part name joins the content hash with 12 hex digits of the path's hash, so two paths
        // with the same content never share a part file.
        var part = Path.Combine(_w.Game, ".telderen", "tmp",
            row.Sha256 + "-" + World.Sha(Encoding.UTF8.GetBytes(row.Path))[..12] + ".part");
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        File.WriteAllText(part, "pack");

        var r = await e.RepairAsync(full: false);

        Assert.True(r.After.CanLaunch);
        Assert.Empty(r.After.Issues);
        Assert.Equal(new[] { "pack/extra.txt" }, r.Quarantined);
        // Quarantined files go into one new subfolder of _karantina and keep their relative path.
        var q = Assert.Single(Directory.GetDirectories(_w.GamePath("_karantina")));
        Assert.Equal("foreign", File.ReadAllText(Path.Combine(q, "pack", "extra.txt")));
        Assert.False(File.Exists(_w.GamePath("pack/extra.txt")));
        Assert.Equal("pack root", File.ReadAllText(_w.GamePath("pack/root.txt")));
        // A range request from byte 4 shows the download resumed after the 4 bytes already in the
        // part file instead of starting over.
        Assert.Contains((World.Patch + "files/pack/root.txt", 4L), _w.Http.Ranges);
        Assert.Equal("WIDTH 800", File.ReadAllText(_w.GamePath("config.cfg")));
        Assert.True(Directory.Exists(_w.GamePath("screenshot")));
    }

    [Fact]
    public async Task Play_gets_a_ticket_for_the_digest_and_starts_the_game_with_it()
    {
        if (OperatingSystem.IsWindows()) return; // the stand-in exe is a shell script
        var ticket = new string('c', 64);
        string? asked = null;
        _w.Http.Api = (req, body) =>
        {
            if (!req.RequestUri!.AbsolutePath.EndsWith("/ticket")) return null;
            asked = body;
            return FakeHttp.Json($$"""{"ticket":"{{ticket}}","expires_in":60}""");
        };
        // Server 2's status is "?", and it is left out of sunucular.txt.
        _w.Http.Static["https://api.test/api/sunucular"] = Encoding.UTF8.GetBytes("""{"servers":[{"id":1,"status":"open"},{"id":2,"status":"?"}]}""");
        using var e = await InstalledAsync();
        File.SetUnixFileMode(_w.GamePath("TelderenMT2.exe"), (UnixFileMode)0b111_101_101);

        var r = await e.PlayAsync();

        Assert.True(r.ProcessId > 0);
        // A fresh install needs no repair before playing.
        Assert.False(r.Repaired);
        using var doc = JsonDocument.Parse(asked!);
        Assert.Equal("2.1.0", doc.RootElement.GetProperty("game_version").GetString());
        // The ticket request is tied to the installed content: it sends the game version and the
        // digest of the critical files.
        Assert.Equal(_w.CriticalDigest, doc.RootElement.GetProperty("files_digest").GetString());
        Assert.Equal(ticket, File.ReadAllText(_w.GamePath("telderen.lt")));
        var started = _w.GamePath("started.txt");
        // Polls for up to 100 × 50 ms = 5 s. The length check waits for the ticket to be written,
        // since the file can exist while still empty.
        for (int i = 0; i < 100 && !(File.Exists(started) && File.ReadAllText(started).Length > 0); i++) await Task.Delay(50);
        Assert.Equal(ticket, File.ReadAllText(started).Trim());
        Assert.Equal("1 open\n", File.ReadAllText(_w.GamePath("UserData/sunucular.txt")));
    }

    [Fact]
    public async Task Self_update_replaces_the_target_exe_and_keeps_the_old_one_aside()
    {
        var newExe = Encoding.UTF8.GetBytes("launcher v2");
        var url = _w.Serve("TelderenMT2-launcher.exe", newExe);
        _w.Publish(m => m["launcher"] = new JsonObject { ["version"] = "2.0.0", ["url"] = url, ["sha256"] = World.Sha(newExe) });
        using var e = _w.Engine();
        var target = Path.Combine(_w.Dir, "TelderenMT2.exe");
        File.WriteAllText(target, "launcher v1");

        var c = await e.CheckAsync();
        // restart: false keeps the test process running, and targetExe points at a file in the
        // test folder instead of the running launcher.
        await e.SelfUpdater.UpdateAsync(c.Manifest, null, default, restart: false, targetExe: target);

        Assert.Equal("launcher v2", File.ReadAllText(target));
        // The replaced exe is kept beside the target as TelderenMT2.old.exe.
        Assert.Equal("launcher v1", File.ReadAllText(Path.Combine(_w.Dir, "TelderenMT2.old.exe")));
    }

    [Fact]
    public async Task Installer_download_is_verified_and_named_by_version()
    {
        var setup = Encoding.UTF8.GetBytes("setup");
        var url = _w.Serve("setup.exe", setup);
        _w.Publish(m => m["installer"] = new JsonObject { ["version"] = "3.4", ["url"] = url, ["sha256"] = World.Sha(setup) });
        using var e = _w.Engine();

        var path = await e.DownloadInstallerAsync(Path.Combine(_w.Dir, "dl"));

        // Version "3.4" is padded to three parts, giving 3.4.0 in the file name.
        Assert.Equal("TelderenMT2-Kurulum-3.4.0.exe", Path.GetFileName(path));
        Assert.Equal("setup", File.ReadAllText(path));
    }

    [Fact]
    public async Task Theme_pack_from_the_signed_manifest_is_unpacked_once()
    {
        var zip = Zip(("ltema4/arkaplan.png", "png"), ("ltema4/pack.mcmeta", "{}"), ("ltema4/readme.exe", "skipped"));
        var url = _w.Serve("tema4.zip", zip);
        // Here the pack comes from the "themes" object keyed by theme number, while AppTests uses
        // the "theme_packs" array.
        _w.Publish(m => m["themes"] = new JsonObject { ["4"] = new JsonObject { ["url"] = url, ["sha256"] = World.Sha(zip), ["version"] = "7" } });
        _w.Http.Api = (req, _) => req.RequestUri!.AbsolutePath.EndsWith("/config")
            ? FakeHttp.Json(new JsonObject { ["theme"] = 4, ["theme_pack"] = new JsonObject { ["url"] = url, ["sha256"] = World.Sha(zip), ["version"] = "7" } }.ToJsonString()) : null;
        using var e = _w.Engine();
        var m = (await e.CheckAsync()).Manifest;
        var cfg = await e.Config.GetAsync(default);

        var dir = await e.Themes.EnsureAsync(m, cfg!, Path.Combine(_w.Dir, "themes"));

        // The folder name is built from the theme number and the pack's hash.
        Assert.Equal(ThemePackInstaller.FolderName(4, World.Sha(zip)), Path.GetFileName(dir));
        // The zip's top folder ltema4/ is stripped, and the .exe entry is not extracted.
        Assert.Equal("png", File.ReadAllText(Path.Combine(dir, "arkaplan.png")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(dir, "pack.mcmeta")));
        Assert.False(File.Exists(Path.Combine(dir, "readme.exe")));
        _w.Http.Static.Remove(url);
        // The URL is no longer served, yet the second call returns the same folder, so an unpacked
        // pack is not fetched again.
        Assert.Equal(dir, await e.Themes.EnsureAsync(m, cfg!, Path.Combine(_w.Dir, "themes")));
    }

    [Fact]
    public void Layout_migration_moves_the_old_game_folder_under_root()
    {
        var old = Path.Combine(_w.Dir, "old");
        Directory.CreateDirectory(Path.Combine(old, "pack"));
        Directory.CreateDirectory(Path.Combine(old, "lib"));
        File.WriteAllText(Path.Combine(old, "pack", "root.txt"), "pack root");
        File.WriteAllText(Path.Combine(old, "notes.doc"), "player's own file");
        var root = Path.Combine(_w.Dir, "root");

        var r = LayoutMigrator.Prepare(root, old, null, null, null);

        Assert.Equal("tasindi", r.Mode);
        Assert.Equal(Path.Combine(root, "Oyun"), r.GameDir);
        // The game content moves under root/Oyun, while notes.doc stays in the old folder.
        Assert.Equal("pack root", File.ReadAllText(Path.Combine(r.GameDir, "pack", "root.txt")));
        Assert.True(File.Exists(Path.Combine(old, "notes.doc")));
    }

    [Fact]
    public async Task Registration_posts_the_form_and_returns_the_servers_answer()
    {
        string? posted = null;
        _w.Http.Api = (req, body) =>
        {
            // The fake server refuses every request as login_taken, and the result carries its
            // code, text and field as sent.
            posted = body;
            return FakeHttp.Json("""{"ok":false,"code":"login_taken","field":"login","error":"alınmış"}""");
        };
        using var e = _w.Engine();
        var r = await e.Account.RegisterAsync(new RegisterRequest("ejderha", "secret1", "secret1", "a@b.c", "1234567", true), "tr", default);
        Assert.Equal(new RegisterResult(false, "login_taken", "alınmış", "login"), r);
        using var doc = JsonDocument.Parse(posted!);
        // The social value and the language are posted under "social" and "lang".
        Assert.Equal("1234567", doc.RootElement.GetProperty("social").GetString());
        Assert.Equal("tr", doc.RootElement.GetProperty("lang").GetString());
    }

    internal static byte[] Zip(params (string Name, string Body)[] entries)
    {
        using var ms = new MemoryStream();
        // leaveOpen: true keeps the MemoryStream usable after the archive closes.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (n, b) in entries)
                using (var s = z.CreateEntry(n).Open()) s.Write(Encoding.UTF8.GetBytes(b));
        // ToArray runs only after the archive is disposed, because disposing writes the zip's
        // central directory. Bytes taken earlier would be an incomplete zip.
        return ms.ToArray();
    }
}
