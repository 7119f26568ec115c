/*
 * Keeps per-user settings as sections of key=value lines in settings.ini under Root. Read and
 * Section parse the file without locking. Merge takes a named mutex derived from Identity(Root),
 * rereads the file, applies the changes and writes every section back through a temporary file
 * that then replaces the original. The Sha256 helpers return lowercase hex digests of a file or a
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OpenOfficeTab.Desktop {
// User-local settings store. Mutations are mutex-protected read-modify-write operations
// and replace the whole UTF-16LE INI file atomically.
internal sealed class StateStore {
    internal readonly string Root;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint CharLowerBuff(StringBuilder value, uint length);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool MoveFileEx(string source, string destination, int flags);
    /// <summary>
    /// Trimming the trailing separator makes the same folder, written with or without a final
    /// backslash, produce the same Identity and hence the same mutex name.
    /// </summary>
    internal StateStore(string root) { Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); }
    internal static string Identity(string path) {
        // Replacing forward slashes and then lowercasing in place with CharLowerBuff makes paths
        // that differ only in case or separator type hash alike.
        StringBuilder full = new StringBuilder(Path.GetFullPath(path).Replace('/', '\\'));
        CharLowerBuff(full, (uint)full.Length);
        ulong hash = 14695981039346656037UL;
        // This is FNV-1a over UTF-16 code units. The unchecked block lets the multiply wrap modulo
        // 2^64, and "x16" always formats the result as 16 hex digits.
        foreach (char value in full.ToString()) { hash ^= value; unchecked { hash *= 1099511628211UL; } }
        return hash.ToString("x16");
    }
    internal Dictionary<string, Dictionary<string, string>> Read() {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        string path = Path.Combine(Root, "settings.ini");
        if (!File.Exists(path)) return sections;
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
            if (stream.Length > 4194304) throw new InvalidDataException("Settings size limit.");
            // The reader honours a byte-order mark, so it can read the UTF-16LE files Merge
            // writes. Without a mark it decodes strict UTF-8 and throws on invalid bytes.
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) {
                string line; string section = "";
                while ((line = reader.ReadLine()) != null) {
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                    // A repeated section header reuses the existing dictionary, so keys from
                    // duplicate sections merge. A header of "[]" yields an empty name, and lines
                    // under it are then dropped below.
                    if (line[0] == '[' && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2); if (!sections.ContainsKey(section)) sections[section] = new Dictionary<string, string>(StringComparer.Ordinal); continue; }
                    int split = line.IndexOf('=');
                    // Lines before any named header, or without "=", are ignored. The key ends at
                    // the first "=", so a value may itself contain "=". A later duplicate key
                    // overwrites an earlier one.
                    if (section.Length > 0 && split >= 0) sections[section][line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
        }
        return sections;
    }
    internal Dictionary<string, string> Section(string name) {
        Dictionary<string, Dictionary<string, string>> sections = Read();
        return sections.ContainsKey(name) ? sections[name] : new Dictionary<string, string>(StringComparer.Ordinal);
    }
    /// <summary>
    /// A missing key and a non-integer value both yield fallback.
    /// </summary>
    internal static int Number(Dictionary<string, string> data, string key, int fallback) { string value; int parsed; return data.TryGetValue(key, out value) && int.TryParse(value, out parsed) ? parsed : fallback; }
    internal void Merge(string section, Dictionary<string, string> changes) {
        // The mutex name comes from Identity(Root), so processes sharing a root serialize their
        // merges, while different roots do not contend.
        using (Mutex mutex = new Mutex(false, @"Local\openOfficetab.State." + Identity(Root))) {
            bool acquired = false;
            // The wait blocks for at most three seconds, and an abandoned mutex is still owned by
            // this thread, so it counts as acquired. Rereading under the lock lets each merge keep
            // the others' writes. A stored schemaVersion other than 1 aborts before anything is
            // written. Keys reject CR, LF and "=", and values reject CR and LF, because these
            // characters would change how Read splits lines. The data is flushed to disk before
            // the move, and the finally block removes the temporary file if the move did not
            // happen.
            try { try { acquired = mutex.WaitOne(3000); } catch (AbandonedMutexException) { acquired = true; } if (!acquired) throw new IOException("Settings busy."); var sections = Read(); Dictionary<string, string> settings; if (sections.TryGetValue("openOfficetab", out settings) && Number(settings, "schemaVersion", 1) != 1) throw new InvalidDataException("Unsupported settings schema."); if (!sections.ContainsKey(section)) sections[section] = new Dictionary<string, string>(StringComparer.Ordinal); foreach (var pair in changes) { if (pair.Key.IndexOfAny(new char[] { '\r', '\n', '=' }) >= 0 || pair.Value.IndexOfAny(new char[] { '\r', '\n' }) >= 0) throw new InvalidDataException("Invalid settings value."); sections[section][pair.Key] = pair.Value; } if (section == "openOfficetab") sections[section]["schemaVersion"] = "1"; StringBuilder text = new StringBuilder(); foreach (var entry in sections) { text.Append('[').Append(entry.Key).Append("]\r\n"); foreach (var setting in entry.Value) text.Append(setting.Key).Append('=').Append(setting.Value).Append("\r\n"); } Directory.CreateDirectory(Root); string destination = Path.Combine(Root, "settings.ini"); string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] preamble = Encoding.Unicode.GetPreamble(), data = Encoding.Unicode.GetBytes(text.ToString()); output.Write(preamble, 0, preamble.Length); output.Write(data, 0, data.Length); output.Flush(true); } if (!MoveFileEx(temporary, destination, 0x9)) throw new IOException("Atomic settings write failed."); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
            finally { if (acquired) mutex.ReleaseMutex(); }
        }
    }
    internal static string Sha256(string path) {
        using (var input = File.OpenRead(path)) return Sha256(input);
    }
    internal static string Sha256(Stream input) {
        // BitConverter's hex contains dashes, and removing them and lowercasing yields the
        // 64-character form that UpdateClient compares with release hashes.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
}
}
