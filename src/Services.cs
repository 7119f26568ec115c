using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace OpenOfficeTab.Desktop {
// What the updater asks of the program: this build's version, the settings store, preview and the update channel, and whether Office runs.
internal sealed class Services {
    internal const string Version = "0.2.3";
    internal readonly StateStore Store;
    internal readonly bool Preview;
    internal Services(StateStore store, bool preview) { Store = store; Preview = preview; }
    /// <summary>
    /// A missing setting reads as 0, so the stable channel is the default. Only the value 1 accepts
    /// prereleases.
    /// </summary>
    internal bool AcceptsPrerelease { get { return StateStore.Number(Store.Section("openOfficetab"), "acceptsPrerelease", 0) == 1; } }
    // A process's first module is its executable; a process that may not be opened or has no module list is skipped.
    internal static bool OfficeRunning() {
        foreach (Process process in Process.GetProcesses()) using (process) {
            // The file name is lowercased, so an executable named "WINWORD.EXE" also matches.
            try { if (Array.IndexOf(new[] { "winword.exe", "excel.exe", "powerpnt.exe" }, Path.GetFileName(ProcessModules.Paths(process.Id)[0]).ToLowerInvariant()) >= 0) return true; }
            catch (Win32Exception) { } catch (InvalidOperationException) { }
        }
        return false;
    }
}
}
