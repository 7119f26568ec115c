/*
 * Finds, downloads, verifies and runs the Windows installer for newer releases. ReleaseInfo
 * carries one release's version, asset name, URL, size and lowercase SHA-256. With routes set,
 * Check and Download go through UpdateRoutes. With an injected transport, they read GitHub's
 * latest-release JSON, cached for six hours, and validate it with Parse. Download stores the
 * installer in a folder named from the label and a hash prefix. Launch requires that exact path
 * and digest, runs the installer, and afterwards checks the version recorded in the registry.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Diagnostics;

namespace OpenOfficeTab.Desktop {
// Verified update discovery, download and installation.
internal sealed class ReleaseInfo {
    internal Version Version;
    internal ReleaseVersion Identity;
    internal string Tag; internal string Name; internal string Url; internal string Hash; internal long Size;
    internal string NotesZh = "";
    internal string NotesEn = "";
    /// <summary>
    /// Label prefers the full identity text, so suffixes such as -rc.1 appear in folder names and
    /// comparisons. Only without an identity does it use the core version.
    /// </summary>
    internal string Label { get { return Identity == null ? Version.ToString() : Identity.Text; } }
}
internal sealed class UpdateClient {
    private readonly Services services;
    private readonly Action<string, Stream, long> fetch;
    private readonly UpdateRoutes routes;
    internal UpdateClient(Services value) { services = value; routes = new UpdateRoutes(value.Store.Root); fetch = routes.Fetch; }
    /// <summary>
    /// This constructor leaves routes null, which makes Check and Download use the injected
    /// transport and the direct GitHub path.
    /// </summary>
    internal UpdateClient(Services value, Action<string, Stream, long> transport) { services = value; fetch = transport; }
    internal static bool AllowedDownload(Uri uri) {
        // The URL must use HTTPS on port 443, carry no user info, and name one of the four listed
        // hosts. Host matching is exact, so subdomains of these hosts are refused.
        return uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0 && Array.IndexOf(new[] { "api.github.com", "github.com", "release-assets.githubusercontent.com", "objects.githubusercontent.com" }, uri.DnsSafeHost) >= 0;
    }
    internal static void Fetch(string url, Stream target, long limit, Func<Uri, bool> allowed) {
        Uri location = new Uri(url);
        // The OR adds TLS 1.2 to the process-wide protocol set without disabling protocols that
        // are already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Redirects are followed by hand, so every hop is checked by allowed, not just the first
        // URL. At most six requests are made.
        for (int redirect = 0; redirect < 6; redirect++) {
            if (!allowed(location)) throw new InvalidDataException("Unexpected download host.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(location);
            request.AllowAutoRedirect = false; request.UserAgent = "openOfficetab/" + Services.Version; request.Accept = "application/vnd.github+json"; request.Timeout = 15000; request.ReadWriteTimeout = 30000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                int status = (int)response.StatusCode;
                // A relative Location header is resolved against the current URL.
                if (status >= 300 && status < 400) { location = new Uri(location, response.Headers["Location"]); continue; }
                // ContentLength is -1 when the length is unknown, which passes this check, so the
                // streaming count below enforces the limit instead.
                if (status != 200 || response.ContentLength > limit) throw new InvalidDataException("Unexpected download response.");
                // The count is checked before each write, so target never receives more than limit
                // bytes. A failed fetch can still leave a partial prefix in target.
                using (Stream stream = response.GetResponseStream()) { byte[] buffer = new byte[65536]; long received = 0; int read; while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { received += read; if (received > limit) throw new InvalidDataException("Download exceeds size limit."); target.Write(buffer, 0, read); } }
                return;
            }
        }
        throw new InvalidDataException("Too many redirects.");
    }
    /// <summary>
    /// Strict UTF-8 decoding throws on malformed bytes instead of substituting characters.
    /// </summary>
    private string FetchText(string url, long limit) { using(MemoryStream memory=new MemoryStream()){fetch(url,memory,limit);return new UTF8Encoding(false,true).GetString(memory.ToArray());} }
    internal static ReleaseInfo Parse(string json, bool acceptsPrerelease = false) {
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 2097152 };
        var release = serializer.Deserialize<Dictionary<string, object>>(json);
        if (release == null || !release.ContainsKey("tag_name") || !release.ContainsKey("draft") || !release.ContainsKey("prerelease") || !release.ContainsKey("assets")) throw new InvalidDataException("Incomplete release metadata.");
        // Drafts always return null, and prereleases return null unless acceptsPrerelease is true.
        // The casts expect JSON booleans.
        if ((bool)release["draft"] || ((bool)release["prerelease"] && !acceptsPrerelease)) return null;
        string tag = (string)release["tag_name"];
        // A leading "v" is dropped, so tag v1.4.0-rc.2 parses as 1.4.0-rc.2. Its suffix must then
        // agree with the API's prerelease flag.
        ReleaseVersion identity = ReleaseVersion.Parse(tag.StartsWith("v", StringComparison.Ordinal)? tag.Substring(1): tag);
        if (identity.Prerelease != (bool)release["prerelease"]) throw new InvalidDataException("Inconsistent prerelease identity.");
        string assetName = "openOfficetab-" + identity.Text + "-setup-x64.exe";
        // The asset name and URL are both derived from the tag, so an asset with the right name
        // but a different URL is rejected rather than skipped.
        string expectedUrl = UpdateRoutes.GitHubDownload + tag + "/" + assetName;
        foreach (object item in (System.Collections.IEnumerable)release["assets"]) {
            var asset = (Dictionary<string, object>)item;
            if ((string)asset["name"] != assetName) continue;
            string url = (string)asset["browser_download_url"];
            if (url != expectedUrl) throw new InvalidDataException("Unexpected installer URL.");
            long size = Convert.ToInt64(asset["size"]);
            // 83886080 bytes is 80 MiB, the same cap Download passes to the fetch.
            if (size <= 0 || size > 83886080) throw new InvalidDataException("Unexpected installer size.");
            string digest = asset.ContainsKey("digest") ? asset["digest"] as string : null;
            // The digest is optional. When present, it must be "sha256:" followed by 64 hex
            // digits, and Substring(7) strips that prefix.
            if (digest != null && !Regex.IsMatch(digest, "^sha256:[0-9a-fA-F]{64}$")) throw new InvalidDataException("Invalid installer digest.");
            return new ReleaseInfo { Version = identity.Core, Identity = identity, Tag = tag, Name = assetName, Url = url, Size = size, Hash = digest == null ? null : digest.Substring(7).ToLowerInvariant() };
        }
        throw new InvalidDataException("No compatible Windows installer.");
    }
    internal ReleaseInfo Check(bool force) {
        if (services.Preview) throw new InvalidOperationException("Preview does not contact update servers.");
        if (routes != null) {
            // A forced check calls Probe first. If SignedRelease returns null, LegacyCurrent
            // supplies the result.
            if (force) routes.Probe();
            ReleaseInfo owned = routes.SignedRelease();
            return owned ?? UpdateRoutes.LegacyCurrent();
        }
        string cache = Path.Combine(services.Store.Root, "updates", "latest.json"); string json = null;
        // The cached JSON is reused while it is less than six hours old unless force is set, and
        // it is parsed again on each use.
        if (!force && File.Exists(cache) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) < TimeSpan.FromHours(6)) json = File.ReadAllText(cache, Encoding.UTF8);
        // The cache is written only after Parse returns without throwing, so metadata that fails
        // validation is not stored.
        if (json == null) { json = FetchText("https://api.github.com/repos/calvarix/openOfficetab/releases/latest", 2097152); ReleaseInfo release = Parse(json, false); Directory.CreateDirectory(Path.GetDirectoryName(cache)); File.WriteAllText(cache, json, new UTF8Encoding(false)); return release; }
        return Parse(json, false);
    }
    internal ReleaseVersion CurrentIdentity() {
        ReleaseVersion installedIdentity = ReleaseVersion.Parse(Services.Version);
        string recorded = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\openOfficetab", "DesktopVersion", Services.Version);
        // The registry value replaces the built-in version only when it parses and is newer. A
        // missing, unparsable or older record leaves Services.Version in place.
        try { ReleaseVersion identity = ReleaseVersion.Parse(recorded); if (identity.CompareTo(installedIdentity) > 0) installedIdentity = identity; } catch (InvalidDataException) { }
        return installedIdentity;
    }
    internal Version CurrentVersion() { return CurrentIdentity().Core; }
    internal bool IsNewer(ReleaseInfo release) {
        // The newer of the built-in and registry identities is compared with release.Label under
        // the prerelease policy from services.
        return ReleaseVersion.Upgrade(CurrentIdentity().Text, release.Label, services.AcceptsPrerelease);
    }
    internal string Download(ReleaseInfo release) {
        if (services.Preview) throw new InvalidOperationException("Preview cannot download updates.");
        if (release.Hash == null) {
            string digests = FetchText(UpdateRoutes.GitHubDownload + release.Tag + "/SHA256SUMS.txt", 65536);
            foreach (string line in digests.Split('\n')) {
                // Without an API digest, the hash comes from the release's SHA256SUMS.txt. A line
                // must be 64 hex digits, two spaces and the exact asset name, and the last
                // matching line wins.
                Match matched = Regex.Match(line.TrimEnd('\r'), "^([0-9a-fA-F]{64})  " + Regex.Escape(release.Name) + "$");
                if (matched.Success) release.Hash = matched.Groups[1].Value.ToLowerInvariant();
            }
            if (release.Hash == null) throw new InvalidDataException("No installer checksum.");
        }
        // The folder ties the file to its label and the first 12 hash digits, for example
        // 1.4.0-3fa9c1b2d4e5. Launch rebuilds the same path to check the file.
        string update = Path.Combine(services.Store.Root, "updates", release.Label + "-" + release.Hash.Substring(0, 12));
        string destination = Path.Combine(update, "setup.exe");
        Directory.CreateDirectory(update);
        // An earlier download whose digest still matches is reused without fetching again.
        if (File.Exists(destination) && StateStore.Sha256(destination) == release.Hash) return destination;
        // CreateNew with a fresh GUID name gives each attempt its own temporary file.
        string temporary = Path.Combine(update, Guid.NewGuid().ToString("N") + ".download");
        try {
            using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) { if (routes != null) routes.FetchVerifiedAsset(release.Url, output, 83886080, release.Size, release.Hash); else fetch(release.Url, output, 83886080); output.Flush(true); }
            // Size and digest are checked after the write, whichever fetch path was used. The
            // finally block deletes the temporary file on any failure, and after a successful move
            // the file no longer exists there.
            if (new FileInfo(temporary).Length != release.Size || StateStore.Sha256(temporary) != release.Hash) throw new InvalidDataException("Installer checksum mismatch.");
            if (File.Exists(destination)) File.Delete(destination); File.Move(temporary, destination); return destination;
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal void Launch(ReleaseInfo release, string file, bool silent) {
        // Launch refuses in preview mode or while Services.OfficeRunning reports true. If the
        // release is not newer, it returns without running anything.
        if (services.Preview || Services.OfficeRunning()) throw new InvalidOperationException("Exit Office first.");
        if (!IsNewer(release)) return;
        string expected = Path.Combine(services.Store.Root, "updates", release.Label + "-" + release.Hash.Substring(0, 12), "setup.exe");
        // The resolved path and a freshly computed digest must both match, so a file changed after
        // Download or taken from elsewhere is refused.
        if (!string.Equals(Path.GetFullPath(file), expected, StringComparison.OrdinalIgnoreCase) || StateStore.Sha256(file) != release.Hash) throw new InvalidDataException("Installer identity changed.");
        using (Process process = Process.Start(new ProcessStartInfo(file, silent ? "--silent" : "") { UseShellExecute = false, CreateNoWindow = silent })) {
            // The wait lasts two minutes. On timeout the installer keeps running and only this
            // exception is raised.
            if (!process.WaitForExit(120000)) throw new TimeoutException("Update is still running; inspect status before retrying.");
            if (process.ExitCode != 0) { throw new InvalidOperationException("Update installation failed."); }
        }
        string installed = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\openOfficetab", "DesktopVersion", "");
        // Besides a zero exit code, the registry DesktopVersion must then equal the release label
        // exactly.
        if (installed != release.Label) throw new InvalidDataException("Installed version could not be verified.");
    }
}
}
