/*
 * Unit tests for the command line, the settings file, path identity, version ordering and Office
 * detection. Parallel runs are disabled for the assembly; one test writes the real per-user
 * settings store through Main, and the Office test scans every running process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace OpenOfficeTab.Desktop {
// The start, the settings store, release versions and Office detection.
public class DesktopTests {
    /// <summary>
    /// Each call points at a fresh folder under the temp directory that does not exist yet, so
    /// tests share no settings.
    /// </summary>
    internal static StateStore NewStore() { return new StateStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))); }
    private static ReleaseInfo Release(string version) { return new ReleaseInfo { Identity = ReleaseVersion.Parse(version), Hash = new string('0', 64) }; }

    [Fact]
    public void ChannelCommandChangesWhatIsNewerAccepts() {
        // This client uses the folder Main writes, and AcceptsPrerelease rereads the store on each
        // access, so every channel command takes effect on the next IsNewer.
        UpdateClient client = new UpdateClient(new Services(new StateStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openOfficetab")), false));
        Assert.Equal(0, Program.Main(new[] { "channel", "prerelease" }));
        Assert.True(client.IsNewer(Release("9.0.0-beta.1")));
        // Even on the prerelease channel an alpha is not newer, matching Upgrade below.
        Assert.False(client.IsNewer(Release("9.0.0-alpha.1")));
        Assert.Equal(0, Program.Main(new[] { "channel", "stable" }));
        Assert.False(client.IsNewer(Release("9.0.0-beta.1")));
        Assert.True(client.IsNewer(Release("9.0.0")));
        Assert.NotEqual(0, Program.Main(new[] { "channel" }));
        Assert.NotEqual(0, Program.Main(new[] { "update" }));
    }

    [Fact]
    public void PreviewContactsNoServer() {
        StringWriter error = new StringWriter(); TextWriter previous = Console.Error; Console.SetError(error);
        // Main removes --preview and runs install; exit code 1 means an exception reached Main's
        // catch, whose message lands on the redirected error stream.
        try { Assert.Equal(1, Program.Main(new[] { "install", "--preview" })); } finally { Console.SetError(previous); }
        Assert.Contains("Preview does not contact update servers.", error.ToString());
        int calls = 0;
        // The second argument replaces the transport; Download must throw in preview without
        // calling it once.
        UpdateClient client = new UpdateClient(new Services(NewStore(), true), (url, target, limit) => calls++);
        Assert.Throws<InvalidOperationException>(() => client.Download(new ReleaseInfo { Identity = ReleaseVersion.Parse("9.0.0"), Tag = "v9.0.0", Name = "setup.exe", Size = 1 }));
        Assert.Equal(0, calls);
    }

    [Fact]
    public void SettingsRoundTripAsOneUtf16File() {
        StateStore store = NewStore();
        store.Merge("openOfficetab", new Dictionary<string, string> { { "acceptsPrerelease", "1" } });
        store.Merge("window", new Dictionary<string, string> { { "title", "a=b" } });
        Assert.Equal(1, StateStore.Number(store.Section("openOfficetab"), "acceptsPrerelease", 0));
        // Merge adds schemaVersion 1 to the section without being asked for it.
        Assert.Equal("1", store.Section("openOfficetab")["schemaVersion"]);
        Assert.Equal("a=b", store.Section("window")["title"]);
        Assert.Equal(7, StateStore.Number(store.Section("missing"), "acceptsPrerelease", 7));
        byte[] file = File.ReadAllBytes(Path.Combine(store.Root, "settings.ini"));
        // The file begins with the UTF-16 little-endian byte order mark, so '[' takes two bytes.
        Assert.Equal(new byte[] { 0xFF, 0xFE, (byte)'[', 0 }, new[] { file[0], file[1], file[2], file[3] });
        // Both sections share one file, and no other file is left beside it.
        Assert.Equal(new[] { Path.Combine(store.Root, "settings.ini") }, Directory.GetFiles(store.Root));
        // A value with a line break is refused, as is any merge into a file whose schemaVersion is
        // 2.
        Assert.Throws<InvalidDataException>(() => store.Merge("window", new Dictionary<string, string> { { "title", "two\nlines" } }));
        File.WriteAllText(Path.Combine(store.Root, "settings.ini"), "[openOfficetab]\r\nschemaVersion=2\r\n", Encoding.Unicode);
        Assert.Throws<InvalidDataException>(() => store.Merge("window", new Dictionary<string, string> { { "title", "x" } }));
    }

    [Fact]
    public void IdentityIsOneForEverySpellingOfAPath() {
        string root = NewStore().Root;
        // '..' is resolved, case is ignored and '/' counts as the separator, so both spellings
        // give one identity.
        Assert.Equal(StateStore.Identity(Path.Combine(root, "Sub", "..", "Data")), StateStore.Identity(root.ToUpperInvariant() + "/data"));
        Assert.NotEqual(StateStore.Identity(root + "/data"), StateStore.Identity(root + "/date"));
    }

    [Fact]
    public void VersionsOrderByCoreThenChannelAndUpgradeByChannel() {
        // Cores compare first; within a core alpha < beta < rc < release, and numbers compare as
        // numbers, so beta.2 < beta.10 and 1.0.1 < 1.10.0.
        string[] ordered = { "1.0.0-alpha.2", "1.0.0-beta.2", "1.0.0-beta.10", "1.0.0-rc.1", "1.0.0", "1.0.1", "1.10.0" };
        for (int index = 1; index < ordered.Length; index++) Assert.True(ReleaseVersion.Parse(ordered[index]).CompareTo(ReleaseVersion.Parse(ordered[index - 1])) > 0, ordered[index]);
        // Rejected: two parts, a leading zero, an unknown channel, prerelease number 0, a v prefix
        // and a major of 1000.
        foreach (string bad in new[] { "1.0", "01.0.0", "1.0.0-gamma.1", "1.0.0-beta.0", "v1.0.0", "1000.0.0" }) Assert.Throws<InvalidDataException>(() => ReleaseVersion.Parse(bad));
        // Upgrade(installed, candidate, acceptsPrerelease): equal or lower is never an upgrade, an
        // rc only with prereleases accepted, an alpha not at all.
        Assert.True(ReleaseVersion.Upgrade("1.0.0", "1.0.1", false));
        Assert.False(ReleaseVersion.Upgrade("1.0.1", "1.0.1", true));
        Assert.False(ReleaseVersion.Upgrade("1.0.1", "1.0.0", true));
        Assert.False(ReleaseVersion.Upgrade("1.0.0", "1.1.0-rc.1", false));
        Assert.True(ReleaseVersion.Upgrade("1.0.0", "1.1.0-rc.1", true));
        Assert.False(ReleaseVersion.Upgrade("1.0.0", "1.1.0-alpha.1", true));
    }

    [Fact]
    public void OfficeRunningWhileWordRunsAndLaunchRefuses() {
        string word = Path.Combine(NewStore().Root, "WINWORD.EXE");
        // A copy of /bin/sleep named WINWORD.EXE; OfficeRunning lowercases the file name, so it
        // matches.
        Directory.CreateDirectory(Path.GetDirectoryName(word)); File.Copy("/bin/sleep", word);
        Assert.False(Services.OfficeRunning());
        using (Process process = Process.Start(new ProcessStartInfo(word, "30") { UseShellExecute = false })) {
            try {
                Stopwatch waited = Stopwatch.StartNew();
                // Polls without pause until the process list shows the copy, failing after 10
                // seconds.
                while (!Services.OfficeRunning()) { Assert.True(waited.ElapsedMilliseconds < 10000, "WINWORD.EXE was not found."); }
                Exception refused = Assert.Throws<InvalidOperationException>(() => new UpdateClient(new Services(NewStore(), false)).Launch(Release("9.0.0"), word, true));
                Assert.Equal("Exit Office first.", refused.Message);
            } finally { process.Kill(); process.WaitForExit(); }
        }
    }
}
}
