/*
 * Builds a fake signed patch server that lets tests drive the update engine without a network.
 * FakeHttp answers each request from an in-memory map keyed by URL, but first gives an optional
 * API callback the chance to reply. It sends partial content for Range requests and records them.
 * World makes a fresh Ed25519 key pair and turns its file tables into a manifest with sizes,
 * SHA-256 hashes and a digest of the critical files. It serves that manifest with a hex signature,
 * and Options and Engine point the engine at the server, the key and a temp folder that Dispose
 * deletes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Math.EC.Rfc8032;
using SollaVan.Core;

namespace SollaVan.Tests;

/// <summary>In-memory HTTP: static files (with Range) and an optional API callback.</summary>
public sealed class FakeHttp : HttpMessageHandler
{
    public Dictionary<string, byte[]> Static { get; } = new();
    public Func<HttpRequestMessage, string, HttpResponseMessage?>? Api { get; set; }
    public List<(string Url, long From)> Ranges { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // GetLeftPart(Path) drops any query and fragment, so Static lookups match on scheme, host
        // and path alone.
        var url = req.RequestUri!.GetLeftPart(UriPartial.Path);
        var body = req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct);
        // A callback that returns null falls through to the static files, so it can take over only
        // the endpoints it handles.
        if (Api?.Invoke(req, body) is { } r) return r;
        if (!Static.TryGetValue(url, out var bytes)) return new HttpResponseMessage(HttpStatusCode.NotFound);
        // Only the first range's start is read; no Range header gives 0, which sends the whole
        // file as 200 OK.
        long from = req.Headers.Range?.Ranges.First().From ?? 0;
        if (from == 0) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        // The lock guards against downloads running at the same time, and each resumed request is
        // logged for tests to inspect.
        lock (Ranges) Ranges.Add((url, from));
        // For a 10-byte file requested from 4, bytes 4..9 are sent with Content-Range bytes
        // 4-9/10.
        var resp = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(bytes[(int)from..]) };
        resp.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, bytes.Length - 1, bytes.Length);
        return resp;
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK)
        => new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>A signed patch server with a small game, a temp folder and engine options pointing at both.</summary>
public sealed class World : IDisposable
{
    public const string Patch = "https://patch.test/pc/";
    public const string ApiBase = "https://api.test/api/launcher/";
    public FakeHttp Http { get; } = new();
    public string Dir { get; } = Directory.CreateTempSubdirectory("sollavan-").FullName;
    public string Game => Path.Combine(Dir, "game");
    public byte[] PublicKey { get; } = new byte[32];
    private readonly byte[] _secret = new byte[32];

    /// <summary>
    /// The Critical flag decides which entries go into critical_digest; non-critical files are
    /// still listed and served.
    /// </summary>
    public Dictionary<string, (string Body, bool Critical)> Files { get; } = new()
    {
        ["TelderenMT2.exe"] = ("#!/bin/sh\ncat telderen.lt > started.txt\n", true),
        ["pack/root.txt"] = ("pack root", true),
        ["pack/items.txt"] = ("items v1", true),
        ["lib/util.txt"] = ("lib util", true),
        ["readme.txt"] = ("readme", false),
    };
    public Dictionary<string, string> Defaults { get; } = new() { ["config.cfg"] = "WIDTH 800" };

    public World()
    {
        RandomNumberGenerator.Fill(_secret);
        // The public key comes from the random secret, so signatures from Sign verify against the
        // PublicKey given to the engine.
        Ed25519.GeneratePublicKey(_secret, 0, PublicKey, 0);
    }

    public static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    public static string Sha(string s) => Sha(Encoding.UTF8.GetBytes(s));

    public string Serve(string rel, byte[] bytes) { Http.Static[Patch + rel] = bytes; return Patch + rel; }

    public JsonObject BuildManifest()
    {
        JsonObject Entry(string path, string body, bool critical) => new()
        { ["path"] = path, ["size"] = Encoding.UTF8.GetByteCount(body), ["sha256"] = Sha(body), ["critical"] = critical };
        // Building the manifest also serves every file, so changes to Files or Defaults before
        // Publish go live together.
        foreach (var (p, f) in Files) Serve("files/" + p, Encoding.UTF8.GetBytes(f.Body));
        foreach (var (p, b) in Defaults) Serve("files/" + p, Encoding.UTF8.GetBytes(b));
        return new JsonObject
        {
            ["schema"] = 1, ["game_version"] = "2.1.0", ["base_url"] = Patch + "files/", ["exe"] = "TelderenMT2.exe",
            ["files"] = new JsonArray(Files.Select(kv => (JsonNode)Entry(kv.Key, kv.Value.Body, kv.Value.Critical)).ToArray()),
            ["defaults"] = new JsonArray(Defaults.Select(kv => (JsonNode)Entry(kv.Key, kv.Value, false)).ToArray()),
            ["dirs"] = new JsonArray("screenshot"),
            ["critical_digest"] = CriticalDigest,
        };
    }

    /// <summary>
    /// Each critical file adds its relative path and lowercase hex hash to the digest.
    /// </summary>
    public string CriticalDigest => FilesDigest.Compute(Files.Where(f => f.Value.Critical).Select(f => (f.Key, Sha(f.Value.Body))));

    public byte[] Sign(byte[] data)
    {
        var sig = new byte[64];
        Ed25519.Sign(_secret, 0, data, 0, data.Length, sig, 0);
        return sig;
    }

    /// <summary>Serves manifest.json and its .sig (hex).</summary>
    public void Publish(Action<JsonObject>? edit = null)
    {
        var m = BuildManifest();
        // The edit runs before serialization and signing, so an edited manifest still carries a
        // valid signature.
        edit?.Invoke(m);
        var bytes = Encoding.UTF8.GetBytes(m.ToJsonString());
        Serve("manifest.json", bytes);
        // The signature is served as ASCII hex text, which Convert.ToHexString writes in
        // uppercase.
        Serve("manifest.json.sig", Encoding.ASCII.GetBytes(Convert.ToHexString(Sign(bytes))));
    }

    public LauncherOptions Options() => new()
    {
        ManifestUrl = Patch + "manifest.json", ApiBaseUrl = ApiBase, PublicKeyOverride = PublicKey, HttpHandler = Http,
        DataDirectory = Path.Combine(Dir, "data"), RetryBaseDelay = TimeSpan.FromMilliseconds(5), DiskSpaceMarginBytes = 0,
        CurrentLauncherVersion = new Version(1, 0, 0),
    };

    public UpdateEngine Engine()
    {
        // GameFolder is set after construction so the engine installs into the temp game folder.
        var e = new UpdateEngine(Options()) { InstallUserFonts = false };
        e.GameFolder = Game;
        return e;
    }

    public string GamePath(string rel) => Path.Combine(Game, rel);

    public void Dispose()
    {
        // Cleanup is best effort, and any failure to delete is ignored.
        try { Directory.Delete(Dir, true); } catch { }
    }
}
