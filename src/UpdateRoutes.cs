/*
 * Reads the owned update sources listed in update-sources.json under a root folder, probes them,
 * and tries them for the signed release document and for release downloads before falling back to
 * GitHub. Probe writes one health record per source to updates/route-health.json, and Ordered
 * reads it back on every call, so a source marked unavailable stays skipped until the next probe.
 * Every request goes through UpdateClient.Fetch with a filter confining it to that source's own
 * servers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace OpenOfficeTab.Desktop {
// Update routes: the owned sources of update-sources.json, in the order of their last probe, before GitHub.
internal sealed class UpdateRoutes {
    internal const string GitHubDownload = "https://github.com/calvarix/openOfficetab/releases/download/";
    private readonly OwnedUpdateSource[] sources;
    private readonly string health;
    internal UpdateRoutes(string root) {
        string path = Path.Combine(root, "update-sources.json");
        // No file, or a file without ownedSources, gives an empty list: SignedRelease then returns
        // null and downloads go straight to their own URL.
        sources = (File.Exists(path) ? new JavaScriptSerializer().Deserialize<UpdateSourceConfig>(File.ReadAllText(path)).ownedSources : null) ?? new OwnedUpdateSource[0];
        health = Path.Combine(root, "updates", "route-health.json");
    }
    // A source is reached on the scheme, host and port of its own URLs, and redirected only to its redirectHosts.
    private static Func<Uri, bool> Allowed(OwnedUpdateSource source) {
        // Example: a source whose URLs use host H on port 5000 admits any path on H:5000 with the
        // same scheme but not H:5001; redirectHosts match on host alone, whatever the scheme or
        // port.
        return uri => new[] { source.latestApi, source.releaseBase, source.probeUrl }.Any(url => url != null && Uri.Compare(new Uri(url), uri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0) || (source.redirectHosts ?? new string[0]).Contains(uri.DnsSafeHost);
    }
    /// <summary>
    /// The decoder throws on invalid UTF-8 instead of substituting characters.
    /// </summary>
    private static string Text(string url, long limit, Func<Uri, bool> allowed) { using (MemoryStream memory = new MemoryStream()) { UpdateClient.Fetch(url, memory, limit, allowed); return new UTF8Encoding(false, true).GetString(memory.ToArray()); } }
    internal void Probe() {
        List<RouteHealth> results = new List<RouteHealth>();
        foreach (OwnedUpdateSource source in sources) {
            Stopwatch watch = Stopwatch.StartNew(); RouteHealth result = new RouteHealth { name = source.name, available = true, status = "ok" };
            // The probe body is discarded; a failure's message becomes the status, and the latency
            // still counts the failed attempt.
            try { UpdateClient.Fetch(source.probeUrl, Stream.Null, 65536, Allowed(source)); } catch (Exception error) { result.available = false; result.status = error.Message; }
            result.latencyMs = watch.ElapsedMilliseconds; results.Add(result);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(health));
        File.WriteAllText(health, new JavaScriptSerializer().Serialize(results), new UTF8Encoding(false));
    }
    // Sources the last probe found unavailable are left out; primaries before fallbacks, then by recorded latency, then configuration order.
    private IEnumerable<OwnedUpdateSource> Ordered() {
        RouteHealth[] known = File.Exists(health) ? new JavaScriptSerializer().Deserialize<RouteHealth[]>(File.ReadAllText(health)) : new RouteHealth[0];
        Func<OwnedUpdateSource, RouteHealth> record = source => known.FirstOrDefault(item => item.name == source.name);
        // false sorts before true and OrderBy is stable, so ties keep configuration order; a
        // source with no record gets long.MaxValue and goes last among its kind.
        return sources.Where(source => record(source) == null || record(source).available).OrderBy(source => source.fallbackOnly).ThenBy(source => record(source) == null ? long.MaxValue : record(source).latencyMs).ToArray();
    }
    internal ReleaseInfo SignedRelease() {
        foreach (OwnedUpdateSource source in Ordered()) {
            // A source that fails, parses to nothing or gives no hash is passed over for the next
            // one; true lets a prerelease through Parse, as the tests show.
            try { ReleaseInfo release = UpdateClient.Parse(Text(source.latestApi, 2097152, Allowed(source)), true); if (release != null && release.Hash != null) return release; } catch (Exception) { }
        }
        return null;
    }
    internal static ReleaseInfo LegacyCurrent() { return UpdateClient.Parse(Text("https://api.github.com/repos/calvarix/openOfficetab/releases/latest", 2097152, UpdateClient.AllowedDownload), false); }
    internal void Fetch(string url, Stream target, long limit) { FetchVerifiedAsset(url, target, limit, 0, null); }
    // A GitHub release download is tried on each source's releaseBase, then on GitHub; with a hash, a source's bytes count only when they match.
    internal void FetchVerifiedAsset(string url, Stream output, long limit, long size, string hash) {
        if (url.StartsWith(GitHubDownload, StringComparison.Ordinal))
            foreach (OwnedUpdateSource source in Ordered()) {
                // SetLength(0) drops bytes left by an earlier failed source, and Position is reset
                // so the hash reads from the start; a size or hash mismatch moves on to the next
                // source.
                try { output.SetLength(0); UpdateClient.Fetch(source.releaseBase + url.Substring(GitHubDownload.Length), output, limit, Allowed(source)); if (hash == null) return; output.Position = 0; if (output.Length == size && StateStore.Sha256(output) == hash) return; } catch (Exception) { }
            }
        output.SetLength(0);
        UpdateClient.Fetch(url, output, limit, UpdateClient.AllowedDownload);
    }
}
}
