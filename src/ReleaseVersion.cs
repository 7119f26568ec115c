/*
 * Parses version strings of the form major.minor.patch, with an optional alpha, beta or rc suffix
 * and a number, and orders them. Parse is the only way to build an instance. CompareTo orders by
 * core version, then channel rank, then number, and Upgrade combines that order with a channel
 * policy.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;

namespace OpenOfficeTab.Desktop {
// Bounded immutable version identity for stable and pre-release builds.
internal sealed class ReleaseVersion : IComparable<ReleaseVersion> {
    internal readonly Version Core;
    internal readonly string Text;
    internal readonly string Channel; // alpha, beta, rc or stable
    internal readonly int Number;
    internal bool Prerelease { get { return Channel != "stable"; } }
    private ReleaseVersion(Version core, string text, string channel, int number) { Core = core; Text = text; Channel = channel; Number = number; }
    internal static ReleaseVersion Parse(string text) {
        // Each core part is 0 or a number of up to three digits without a leading zero, and the
        // pre-release number runs from 1 to 999999, so every int.Parse result fits. Null text
        // becomes empty and fails the match.
        Match matched = Regex.Match(text ?? "", @"\A(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})(?:-(alpha|beta|rc)\.([1-9][0-9]{0,5}))?\z");
        if (!matched.Success) throw new InvalidDataException("Unsupported release version.");
        return new ReleaseVersion(
            new Version(int.Parse(matched.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(matched.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(matched.Groups[3].Value, CultureInfo.InvariantCulture)),
            text, matched.Groups[4].Success ? matched.Groups[4].Value : "stable", matched.Groups[5].Success ? int.Parse(matched.Groups[5].Value, CultureInfo.InvariantCulture) : 0);
    }
    /// <summary>
    /// Stable ranks above every pre-release channel, so 1.2.0-rc.3 sorts below 1.2.0. Channel rank
    /// only decides when the core versions are equal.
    /// </summary>
    private static int Rank(string channel) { return channel == "alpha" ? 0 : channel == "beta" ? 1 : channel == "rc" ? 2 : 3; }
    public int CompareTo(ReleaseVersion other) {
        if (other == null) return 1;
        int core = Core.CompareTo(other.Core); if (core != 0) return core;
        int rank = Rank(Channel).CompareTo(Rank(other.Channel));
        return rank == 0 ? Number.CompareTo(other.Number) : rank;
    }
    internal static bool Upgrade(string installed, string offered, bool acceptsPrerelease) {
        ReleaseVersion release = Parse(offered);
        // Alpha builds are never accepted, and beta or rc only when acceptsPrerelease is true. For
        // example, installed 1.2.0-beta.1 with offered 1.2.0-rc.1 and acceptance compares rank 2
        // against 1, giving true. The installed string is parsed only after the channel check
        // passes.
        return (!release.Prerelease || (acceptsPrerelease && release.Channel != "alpha")) && release.CompareTo(Parse(installed)) > 0;
    }
}
}
