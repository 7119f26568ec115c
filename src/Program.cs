/*
 * Parses one command line into check, install or channel, then either records the update channel
 * in the settings store or asks UpdateClient for the latest release, reports it, and for install
 * downloads and launches it. Exit code 0 means success, 2 a rejected command line and 1 any
 * exception, whose message goes to standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenOfficeTab.Desktop {
// The start: runs one command against the user's settings store.
internal static class Program {
    private const string Usage = "Usage: openOfficetab [--preview] [check [--force] | install [--silent] | channel stable|prerelease]";
    internal static int Main(string[] args) {
        List<string> words = new List<string>(args);
        // Remove takes out only the first --preview, wherever it stands, so "install --preview"
        // leaves just "install"; a second copy stays and counts as a word.
        bool preview = words.Remove("--preview");
        string command = words.Count == 0 ? "check" : words[0], option = words.Count > 1 ? words[1] : null;
        // && binds tighter than ||, so each command is paired with its own options only; "channel"
        // alone has a null option and gets the usage text.
        if (words.Count > 2 || !(command == "check" && (option == null || option == "--force") || command == "install" && (option == null || option == "--silent") || command == "channel" && (option == "stable" || option == "prerelease"))) { Console.Error.WriteLine(Usage); return 2; }
        StateStore store = new StateStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openOfficetab"));
        UpdateClient client = new UpdateClient(new Services(store, preview));
        try {
            if (command == "channel") { store.Merge("openOfficetab", new Dictionary<string, string> { { "acceptsPrerelease", option == "prerelease" ? "1" : "0" } }); Console.WriteLine("Update channel: " + option + "."); return 0; }
            ReleaseInfo release = client.Check(option == "--force");
            // A null release is reported the same way as one that is not newer.
            if (release == null || !client.IsNewer(release)) { Console.WriteLine("openOfficetab " + client.CurrentIdentity().Text + " is up to date."); return 0; }
            Console.WriteLine("openOfficetab " + release.Label + " is available; " + client.CurrentIdentity().Text + " is installed.");
            if (command == "install") { client.Launch(release, client.Download(release), option == "--silent"); Console.WriteLine("openOfficetab " + release.Label + " is installed."); }
            return 0;
        } catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
    }
}
}
