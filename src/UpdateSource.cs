/*
 * Plain data shapes with public fields describing owned update sources and per-route health
 * results. They have no behaviour of their own.
 */
namespace OpenOfficeTab.Desktop {
internal sealed class OwnedUpdateSource { public string name; public string feedUrl; public string releaseBase; public string probeUrl; public string latestApi; public string[] redirectHosts; public bool fallbackOnly; }
internal sealed class UpdateSourceConfig { public OwnedUpdateSource[] ownedSources; }
internal sealed class RouteHealth { public string name; public bool available; public long latencyMs; public string status; }
}
