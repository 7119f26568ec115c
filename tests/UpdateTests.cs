/*
 * Integration tests for the update path: Mirror serves files over HTTP on loopback as an owned
 * source, StoreWith writes the update-sources.json that UpdateRoutes reads from the store's root,
 * and ReleaseJson builds GitHub-shaped release documents. Other tests replace the transport with a
 * delegate that serves bytes by URL and records each call. The install test compiles a real
 * installer with CSharpCodeProvider and runs it through UpdateClient.Launch.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.CSharp;
using Xunit;

namespace OpenOfficeTab.Desktop {
// Update discovery, download and installation through owned mirrors on 127.0.0.1 and through a given transport.
public class UpdateTests {
    /// <summary>
    /// Matches UpdateRoutes.GitHubDownload, so asset URLs built on it are tried on each source's
    /// releaseBase first.
    /// </summary>
    private const string Download = "https://github.com/calvarix/openOfficetab/releases/download/";

    // A mirror: serves its files by path and counts the requests.
    private sealed class Mirror : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        internal readonly string Root = FreeRoot();
        internal int Requests;
        internal Mirror() {
            listener.Prefixes.Add(Root); listener.Start();
            // Serves each request by absolute path and gives 404 otherwise; Requests is
            // incremented atomically because the test thread reads it. Closing the listener makes
            // GetContext throw and IsListening false, which ends the loop.
            new Thread(() => { while (listener.IsListening) { try { HttpListenerContext context = listener.GetContext(); Interlocked.Increment(ref Requests); byte[] body; if (Files.TryGetValue(context.Request.Url.AbsolutePath, out body)) context.Response.OutputStream.Write(body, 0, body.Length); else context.Response.StatusCode = 404; context.Response.Close(); } catch (Exception) { } } }) { IsBackground = true }.Start();
        }
        public void Dispose() { listener.Close(); }
    }
    /// <summary>
    /// The system picks a free loopback port, which is released at once; nothing listens there
    /// afterwards, so a source given this root fails to connect.
    /// </summary>
    private static string FreeRoot() { TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return "http://127.0.0.1:" + port + "/"; }
    /// <summary>
    /// A root R gives latestApi R+latest.json, releaseBase R+download/ and probeUrl R+ping, which
    /// is why mirrors register /latest.json, /download/... and /ping.
    /// </summary>
    private static string Source(string name, string root, bool fallbackOnly) { return "{\"name\":\"" + name + "\",\"latestApi\":\"" + root + "latest.json\",\"releaseBase\":\"" + root + "download/\",\"probeUrl\":\"" + root + "ping\",\"fallbackOnly\":" + (fallbackOnly ? "true" : "false") + "}"; }
    private static StateStore StoreWith(params string[] sources) {
        StateStore store = DesktopTests.NewStore(); Directory.CreateDirectory(store.Root);
        File.WriteAllText(Path.Combine(store.Root, "update-sources.json"), "{\"ownedSources\":[" + string.Join(",", sources) + "]}");
        return store;
    }
    private static string Asset(string version) { return "v" + version + "/openOfficetab-" + version + "-setup-x64.exe"; }
    private static string ReleaseJson(string version, long size, string digest, bool draft = false, bool prerelease = false, string url = null) {
        // The digest goes in as sha256:<hex> and is left out when null; url replaces the default
        // asset URL under Download.
        return "{\"tag_name\":\"v" + version + "\",\"draft\":" + (draft ? "true" : "false") + ",\"prerelease\":" + (prerelease ? "true" : "false") + ",\"assets\":[{\"name\":\"openOfficetab-" + version + "-setup-x64.exe\",\"browser_download_url\":\"" + (url ?? Download + Asset(version)) + "\",\"size\":" + size + (digest == null ? "" : ",\"digest\":\"sha256:" + digest + "\"") + "}]}";
    }
    private static string Sha256(byte[] data) { return StateStore.Sha256(new MemoryStream(data)); }
    private static byte[] Installer(string version) {
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        // The compiled setup returns 1 unless its only argument is --silent; then it writes the
        // version as DesktopVersion under the current user's registry key, which the install test
        // later expects CurrentIdentity to report.
        CompilerResults result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = output },
            "class Setup { static int Main(string[] args) { if (args.Length != 1 || args[0] != \"--silent\") return 1; Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\Software\\openOfficetab\", \"DesktopVersion\", \"" + version + "\"); return 0; } }");
        Assert.Empty(result.Errors);
        return File.ReadAllBytes(output);
    }

    [Fact]
    public void ForcedCheckRecordsDeadSourceAndTakesSignedMirrorRelease() {
        using (Mirror fallback = new Mirror()) using (Mirror unsigned = new Mirror()) using (Mirror signed = new Mirror()) {
            fallback.Files["/ping"] = unsigned.Files["/ping"] = signed.Files["/ping"] = new byte[0];
            fallback.Files["/latest.json"] = Encoding.UTF8.GetBytes(ReleaseJson("0.3.9", 10, new string('c', 64)));
            unsigned.Files["/latest.json"] = Encoding.UTF8.GetBytes(ReleaseJson("0.5.0", 10, null));
            signed.Files["/latest.json"] = Encoding.UTF8.GetBytes(ReleaseJson("0.4.0", 10, new string('a', 64)));
            // dead has no listener, fallback is fallbackOnly, unsigned serves 0.5.0 without a
            // digest and signed serves 0.4.0 with one.
            StateStore store = StoreWith(Source("dead", FreeRoot(), false), Source("fallback", fallback.Root, true), Source("unsigned", unsigned.Root, false), Source("signed", signed.Root, false));
            // With dead unreachable, unsigned lacking a hash and fallback ordered after the
            // primaries, 0.4.0 is expected rather than 0.5.0 or 0.3.9.
            ReleaseInfo release = new UpdateClient(new Services(store, false)).Check(true);
            Assert.Equal("0.4.0", release.Label);
            Assert.Equal(new string('a', 64), release.Hash);
            string health = File.ReadAllText(Path.Combine(store.Root, "updates", "route-health.json"));
            RouteHealth[] routes = new JavaScriptSerializer().Deserialize<RouteHealth[]>(health);
            // Health records keep configuration order, not the order the sources are tried in.
            Assert.Equal(new[] { "dead:False", "fallback:True", "unsigned:True", "signed:True" }, routes.Select(route => route.name + ":" + route.available));
            Assert.NotEqual("ok", routes[0].status);
        }
    }

    [Fact]
    public void InstallKeepsOnlyVerifiedMirrorBytesAndRunsTheInstaller() {
        byte[] installer = Installer("0.4.0"), corrupted = (byte[])installer.Clone();
        // Flipping one byte in the middle keeps the size but changes the hash.
        corrupted[corrupted.Length / 2] ^= 0xFF;
        string document = ReleaseJson("0.4.0", installer.Length, Sha256(installer));
        using (Mirror bad = new Mirror()) using (Mirror good = new Mirror()) {
            bad.Files["/latest.json"] = good.Files["/latest.json"] = Encoding.UTF8.GetBytes(document);
            bad.Files["/download/" + Asset("0.4.0")] = corrupted;
            good.Files["/download/" + Asset("0.4.0")] = installer;
            UpdateClient client = new UpdateClient(new Services(StoreWith(Source("bad", bad.Root, false), Source("good", good.Root, false)), false));
            ReleaseInfo release = client.Check(false);
            Assert.True(client.IsNewer(release));
            // Even if the corrupted mirror is tried first, the kept file must match the real
            // installer's hash.
            string file = client.Download(release);
            Assert.Equal(Sha256(installer), StateStore.Sha256(file));
            int requests = good.Requests;
            // A second Download returns the same path with no further request to good.
            Assert.Equal(file, client.Download(release));
            Assert.Equal(requests, good.Requests);
            // Runs the installer silently; afterwards the installed identity is 0.4.0, and a new
            // check is no longer newer.
            client.Launch(release, file, true);
            Assert.Equal("0.4.0", client.CurrentIdentity().Text);
            Assert.False(client.IsNewer(client.Check(false)));
        }
    }

    [Fact]
    public void TransportCheckIsCachedAndDownloadTakesTheChecksumFile() {
        byte[] installer = Encoding.ASCII.GetBytes("installer");
        Dictionary<string, byte[]> served = new Dictionary<string, byte[]> {
            { "https://api.github.com/repos/calvarix/openOfficetab/releases/latest", Encoding.UTF8.GetBytes(ReleaseJson("0.6.0", installer.Length, null)) },
            { Download + "v0.6.0/SHA256SUMS.txt", Encoding.ASCII.GetBytes(new string('b', 64) + "  other.exe\r\n" + Sha256(installer) + "  openOfficetab-0.6.0-setup-x64.exe\r\n") },
            { Download + Asset("0.6.0"), installer } };
        List<string> calls = new List<string>();
        StateStore store = DesktopTests.NewStore();
        // No update-sources.json exists here, so there are no owned sources and every URL reaches
        // this delegate; a URL missing from served would throw.
        UpdateClient client = new UpdateClient(new Services(store, false), (url, target, limit) => { calls.Add(url); target.Write(served[url], 0, served[url].Length); });
        Assert.Equal("0.6.0", client.Check(false).Label);
        ReleaseInfo release = client.Check(false);
        // Only one request was made, and the test expects the second check to be answered from
        // updates/latest.json.
        Assert.Single(calls);
        Assert.True(File.Exists(Path.Combine(store.Root, "updates", "latest.json")));
        // For a release without a digest, Download is expected to take the hash from the
        // SHA256SUMS.txt line naming this asset, skipping the other.exe line, and to store it on
        // the release.
        Assert.Equal(Sha256(installer), StateStore.Sha256(client.Download(release)));
        Assert.Equal(Sha256(installer), release.Hash);
    }

    [Fact]
    public void ParseRefusesDraftsUnacceptedPrereleasesAndInconsistentReleases() {
        // A draft is refused even with prereleases accepted.
        Assert.Null(UpdateClient.Parse(ReleaseJson("1.0.0", 10, null, draft: true), true));
        Assert.Null(UpdateClient.Parse(ReleaseJson("1.0.0-beta.1", 10, null, prerelease: true), false));
        Assert.Equal("1.0.0-beta.1", UpdateClient.Parse(ReleaseJson("1.0.0-beta.1", 10, null, prerelease: true), true).Label);
        // A prerelease flag on a tag without a channel, a download URL outside this project's
        // release path and a malformed digest throw rather than return null.
        Assert.Throws<InvalidDataException>(() => UpdateClient.Parse(ReleaseJson("1.0.0", 10, null, prerelease: true), true));
        Assert.Throws<InvalidDataException>(() => UpdateClient.Parse(ReleaseJson("1.0.0", 10, null, url: "https://github.com/other/openOfficetab/releases/download/" + Asset("1.0.0"))));
        Assert.Throws<InvalidDataException>(() => UpdateClient.Parse(ReleaseJson("1.0.0", 10, "xyz")));
    }
}
}
