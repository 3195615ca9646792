using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Quaratra {
/// <summary>Builds a narrowly allowlisted problem report for the diagnostic PC.
/// It deliberately has no import of VPN state and cannot alter connection code or data.</summary>
public static class FullVpnDiagnostic {
    private static readonly object Gate = new object();
    private static string lastReport;
    private static readonly string[] Stages = {"route", "transport", "tun-interface", "tun-internet", "runtime"};
    private static readonly string[] Reasons = {"dns", "tls", "timeout", "network", "wrong-egress", "response", "process", "unavailable", "unknown"};
    private static readonly string[] AdapterKinds = {"ethernet", "wifi", "ppp", "other", "unknown"};

    /// <summary>The most recent sanitized attempt report, or null when none is known.</summary>
    public static string LastReport {
        get {
            // Under the broker the report comes from the broker snapshot, so Clear and Record in
            // this process do not change what is returned here.
            if (Engine.UseBroker) return BrokerClient.Snapshot.diagnostic; // process wall
            // Reads take the same lock as the writers, so a caller sees either the previous whole
            // report or the new one.
            lock (Gate) return lastReport;
        }
    }

    /// <summary>Discards any saved report so a new attempt or test starts from a clean state.</summary>
    public static void Clear() { lock (Gate) lastReport = null; }

    /// <summary>Stores and persists one report the phase knows is safe. A persistence failure
    /// keeps the sanitized in-memory snapshot rather than reporting info it cannot store.</summary>
    public static void Record(string stage, string reason, bool transportVerified, bool tunReady, string adapterKind) {
        // Persist is handed in as the writer, so tests can call RecordCore with a capturing or
        // throwing delegate and check the same path without touching disk.
        RecordCore(stage, reason, transportVerified, tunReady, adapterKind, Persist);
    }

    internal static void Record(string stage, string reason, bool transportVerified, bool tunReady, string adapterKind, TunRouteSnapshot network) {
        // This overload keeps the network block, which RecordCore never adds; the in-memory slot
        // is set before the write, so a failed write still leaves this report readable.
        string report = BuildReport(stage, reason, transportVerified, tunReady, adapterKind, DateTime.UtcNow, network);
        lock (Gate) lastReport = report;
        // The catch is empty, so exception text never reaches the report or the caller, and Record
        // never throws because storage failed.
        try { Persist(report); } catch { } // a storage failure is ignored; the sanitized report stays in memory
    }

    internal static void RecordCore(string stage, string reason, bool transportVerified, bool tunReady, string adapterKind, Action<string> writer) {
        string report = BuildReport(stage, reason, transportVerified, tunReady, adapterKind, DateTime.UtcNow);
        lock (Gate) lastReport = report;
        // A null writer only updates memory. A throwing writer is swallowed after the slot is
        // already set.
        try { if (writer != null) writer(report); } catch { } // a storage failure is ignored; the sanitized report stays in memory
    }

    // Confines every stage and failure kind to a fixed approved list. A value outside that
    // list or raw text is sanitized to "unknown" rather than entering the report.
    private static string Allowed(string value, string[] values) {
        // Matching is exact and case-sensitive: "TIMEOUT", "Wifi" and null all become "unknown",
        // and so does any value longer than the longest entry.
        return Array.IndexOf(values, value) >= 0 ? value : "unknown";
    }

    internal static string BuildReport(string stage, string reason, bool transportVerified, bool tunReady, string adapterKind, DateTime utc) {
        // A null network leaves out the "network" key, so this report has exactly the seven
        // top-level keys the tests expect.
        return BuildReport(stage, reason, transportVerified, tunReady, adapterKind, utc, null);
    }

    // Every field contains a single allowlisted token, a fixed literal, a bool, or a fixed
    // timestamp. Could never contain a VPN link, UUID, token, device id, Xray configuration,
    // notice payload, remote value, path, executable name, process id or raw exception text.
    internal static string BuildReport(string stage, string reason, bool transportVerified, bool tunReady, string adapterKind, DateTime utc, TunRouteSnapshot network) {
        // Any 100000-character input is replaced by a short token, so the size stays fixed by the
        // lists. The tests require it to be under 1024, which Persist also enforces.
        var fields = new Dictionary<string, object> {
            {"version", "0.5.28"},
            {"utc", utc.ToUniversalTime().ToString("o")},
            {"stage", Allowed(stage, Stages)},
            {"reason", Allowed(reason, Reasons)},
            {"transportVerified", transportVerified},
            {"tunReady", tunReady},
            {"adapterKind", Allowed(adapterKind, AdapterKinds)}
        };
        // Each field is passed through its own inline list, and that list is the only thing that
        // decides what may appear. Adding a probe word means editing that list.
        if (network != null) {
            // A narrow priority classifier: route and system DNS are facts, detailed DNS,
            // WinDivert-backed IP-path and native-proxy evidence are facts only when present.
            // Conflicts remain visible while the connection result stays transport verified+tunReady+failure.
            string[] routes = {"tun", "physical", "other", "mixed", "unavailable", "unknown"};
            // An anonymous type serializes with its property names as keys, and a reader gets it
            // back as a nested dictionary. Renaming a property changes the JSON key.
            fields["network"] = new {
                ipv4Route = Allowed(network.Ipv4Route, routes),
                dnsRoute = Allowed(network.DnsRoute, routes),
                endpointRoute = Allowed(network.EndpointRoute, new[] {"ready", "unavailable", "unknown"}),
                tunDnsConfigured = network.TunDnsConfigured,
                forwardingEnabled = network.ForwardingEnabled,
                weakHostSend = network.WeakHostSend,
                underlayIpv6 = network.UnderlayIpv6,
                systemDns = Allowed(network.SystemDns, new[] {"ipv4", "ipv6-only", "empty", "timeout", "failed", "unknown"}),
                dnsUdp = Allowed(network.DnsUdp, new[] {"unknown", "unavailable", "ipv4", "empty", "nxdomain", "server-failure", "rejected", "truncated", "invalid-response", "timeout", "network"}),
                dnsTcp = Allowed(network.DnsTcp, new[] {"unknown", "unavailable", "ipv4", "empty", "nxdomain", "server-failure", "rejected", "truncated", "invalid-response", "timeout", "network"}),
                httpsByIp = Allowed(network.HttpsByIp, new[] {"unknown", "unavailable", "verified", "wrong-egress", "response", "tls", "timeout", "network"}),
                proxyAfterTun = Allowed(network.ProxyAfterTun, new[] {"unknown", "unavailable", "verified", "wrong-egress", "response", "tls", "timeout", "network", "process"}),
                hint = TunRouteDiagnostics.Hint(network)
            };
        }
        // Bools are written as true/false, not as strings, which the test casts to bool rely on.
        return new JavaScriptSerializer().Serialize(fields);
    }

    // Best effort local copy, best effort directory fixing, and no writing through a
    // reparse point; no copy is kept if this attempt cannot be stored.
    private static void Persist(string report) {
        // In the service runtime nothing is written, so only the in-memory report exists.
        if (Engine.ServiceRuntime) return; // ProgramData wall: the service never writes user LocalAppData
        // An empty or oversized report is silently not stored, and any earlier file stays as it
        // was.
        if (string.IsNullOrEmpty(report) || report.Length > 1024) return;
        // This runs before the existence check, so the folder is prepared even when the write is
        // later skipped.
        LocalStore.SecureDirectory(LocalStore.Folder, false);
        string file = Path.Combine(LocalStore.Folder, "last-vpn-check.json");
        // An existing file that is a reparse point is left alone and not replaced.
        if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return;
        // UTF8Encoding(false) writes no BOM, so the file holds only the JSON text.
        File.WriteAllText(file, report, new UTF8Encoding(false));
    }
}

/// <summary>Pure tests for the diagnostic allowlist: only a fixed, quoted set of fields is
/// written, and every approved failure category (stage, reason, adapter kind) is retained
/// verbatim. Raw or unapproved category values collapse to "unknown" rather than entering the
/// report. Also verifies a storage failure cannot suppress the in-memory sanitized snapshot, and that
/// an old in-memory report cannot reappear as a fresh attempt. Returns the number of passed
/// checks because the application has no test framework dependency.</summary>
public static class FullVpnDiagnosticTests {
    public static int Run() {
        int count = 0;
        // The first failed check throws, so the count shows how many checks passed before it
        // stopped.
        Action<bool, string> check = delegate(bool condition, string message) {
            if (!condition) throw new Exception(message);
            count++;
        };
        var serializer = new JavaScriptSerializer();
        // A fixed DateTimeKind.Utc value makes the "utc" field match utc.ToString("o") exactly.
        DateTime utc = new DateTime(2026, 11, 14, 9, 10, 11, DateTimeKind.Utc);
        string report = FullVpnDiagnostic.BuildReport("tun-internet", "timeout", true, true, "wifi", utc);
        var values = serializer.Deserialize<Dictionary<string, object>>(report);
        var required = new[] {"version", "utc", "stage", "reason", "transportVerified", "tunReady", "adapterKind"};
        // Sorting both key sets means this compares the exact set of keys, not their order, so any
        // added or missing top-level key fails.
        check(values.Keys.OrderBy(x => x).SequenceEqual(required.OrderBy(x => x)), "failure snapshot has exactly the approved keys");
        check((string)values["stage"] == "tun-internet" && (string)values["reason"] == "timeout" && (string)values["adapterKind"] == "wifi" && (bool)values["transportVerified"] && (bool)values["tunReady"], "failure snapshot preserves categorized transport and TUN evidence");
        check((string)values["version"] == "0.5.28" && (string)values["utc"] == utc.ToString("o"), "failure snapshot has fixed app version and UTC timestamp");
        string sentinel = "SENTINEL token=secret-token uuid=a0bb54d0-035a-414c-85a4-6d046a4e3435 ip=192.0.2.99 key=private-key user=C:\\Users\\SecretUser device=private-device-id";
        report = FullVpnDiagnostic.BuildReport(sentinel, sentinel, false, false, sentinel, utc);
        values = serializer.Deserialize<Dictionary<string, object>>(report);
        check((string)values["stage"] == "unknown" && (string)values["reason"] == "unknown" && (string)values["adapterKind"] == "unknown", "unrecognized failure categories cannot enter diagnostic text");
        check(!report.Contains("SENTINEL") && !report.Contains("secret-token") && !report.Contains("192.0.2.99") && !report.Contains("a0bb54d0") && !report.Contains("private-key") && !report.Contains("SecretUser") && !report.Contains("private-device-id"), "diagnostic snapshot excludes raw identifiers, network addresses, credentials and user paths");
        report = FullVpnDiagnostic.BuildReport(null, "TIMEOUT", false, true, "Wifi", utc);
        values = serializer.Deserialize<Dictionary<string, object>>(report);
        check((string)values["stage"] == "unknown" && (string)values["reason"] == "unknown" && (string)values["adapterKind"] == "unknown", "diagnostic enum matching is exact and handles absent categories");
        // A long untrusted category name cannot expand the report, since each value is replaced.
        report = FullVpnDiagnostic.BuildReport(new string('x', 100000), new string('y', 100000), false, false, new string('z', 100000), utc);
        // 1024 is the same limit Persist uses, so a report that fails this check would never be
        // stored.
        check(report.Length < 1024, "untrusted category lengths cannot expand the stored report");
        // Fixed-list probe result words are retained; anything else sanitizes.
        var network = new TunRouteSnapshot { SystemDns = "timeout", DnsUdp = "ipv4", DnsTcp = "ipv4", HttpsByIp = "verified", ProxyAfterTun = "verified" };
        report = FullVpnDiagnostic.BuildReport("tun-internet", "timeout", true, true, "wifi", utc, network);
        values = serializer.Deserialize<Dictionary<string, object>>(report);
        var net = (Dictionary<string, object>)values["network"];
        check(((string)net["dnsUdp"]) == "ipv4" && ((string)net["dnsTcp"]) == "ipv4" && ((string)net["httpsByIp"]) == "verified" && ((string)net["proxyAfterTun"]) == "verified", "independent DNS and verified IP-path evidence survives the broker report");
        check(((string)values["stage"]) == "tun-internet" && ((string)values["reason"]) == "timeout", "diagnostic probes cannot turn a failed connection into a successful connection");
        network.DnsUdp = sentinel;
        network.DnsTcp = sentinel;
        network.HttpsByIp = sentinel;
        network.ProxyAfterTun = sentinel;
        report = FullVpnDiagnostic.BuildReport("tun-internet", "timeout", true, true, "wifi", utc, network);
        net = (Dictionary<string, object>)serializer.Deserialize<Dictionary<string, object>>(report)["network"];
        check(((string)net["dnsUdp"]) == "unknown" && ((string)net["dnsTcp"]) == "unknown" && ((string)net["httpsByIp"]) == "unknown" && ((string)net["proxyAfterTun"]) == "unknown" && !report.Contains("SENTINEL") && !report.Contains("192.0.2.99") && report.Length < 1024, "new probe fields cannot expose raw replies or expand the stored report");
        // Covers every approved stage, failure kind, and adapter kind the diagnostic may record.
        foreach (string allowedStage in new[] {"route", "transport", "tun-interface", "tun-internet", "runtime"}) {
            check((string)serializer.Deserialize<Dictionary<string, object>>(FullVpnDiagnostic.BuildReport(allowedStage, "unknown", false, false, "unknown", utc))["stage"] == allowedStage, "recognized failure stage retained: " + allowedStage);
        }
        foreach (string allowedReason in new[] {"dns", "tls", "timeout", "network", "wrong-egress", "response", "process", "unavailable", "unknown"}) {
            check((string)serializer.Deserialize<Dictionary<string, object>>(FullVpnDiagnostic.BuildReport("route", allowedReason, false, false, "unknown", utc))["reason"] == allowedReason, "recognized failure reason retained: " + allowedReason);
        }
        foreach (string allowedKind in new[] {"ethernet", "wifi", "ppp", "other", "unknown"}) {
            check((string)serializer.Deserialize<Dictionary<string, object>>(FullVpnDiagnostic.BuildReport("route", "unknown", false, false, allowedKind, utc))["adapterKind"] == allowedKind, "recognized adapter category retained: " + allowedKind);
        }
        // The finally clears the shared static slot, so a failed check does not leave a test
        // report visible to the app.
        try {
            // A new attempt never carries an old in-memory report forward, regardless of the store.
            FullVpnDiagnostic.Clear();
            check(FullVpnDiagnostic.LastReport == null, "new attempt starts without a stale in-memory report");
            // The snapshot stored to the in-memory slot is the exact same sanitized report
            // written to last-vpn-check.json, with no second, less strict source.
            string written = null;
            FullVpnDiagnostic.RecordCore("transport", "tls", false, false, "ethernet", delegate(string value) { written = value; });
            check(written != null && written == FullVpnDiagnostic.LastReport, "clipboard snapshot and stored snapshot use the same sanitized data");
            // A storage failure cannot hide the already sanitized in-memory report.
            FullVpnDiagnostic.RecordCore("runtime", "process", true, false, "other", delegate(string value) { throw new Exception(sentinel); });
            check(FullVpnDiagnostic.LastReport.Contains("\"reason\":\"process\"") && !FullVpnDiagnostic.LastReport.Contains("SENTINEL"), "storage failure cannot suppress sanitized in-memory diagnostics or leak its exception");
            // Clearing only removes the in-memory snapshot, never loads an old one from disk.
            FullVpnDiagnostic.Clear();
            check(FullVpnDiagnostic.LastReport == null, "clearing diagnostics never reloads a saved report");
        } finally {
            FullVpnDiagnostic.Clear();
        }
        return count;
    }
}
}
