/*
 * Checks that generated tunnel configurations keep the chosen local source address and that the
 * pinned core binary accepts them. Run builds a runtime config for each pool and ad-filter
 * combination, plus one preflight config per pool setting. It checks the sendThrough value on the
 * parsed outbounds, then hands each config text to Validate. Validate pipes the text into a child
 * process and requires exit code zero. A shared check delegate throws on the first failure and
 * otherwise counts passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra
{
    internal static class SourceBindingIntegrationTests
    {
        internal static async Task<int> Run()
        {
            int count = 0;
            // Throws instead of returning false, so Run only returns after every check passed. A
            // full pass returns 13: one binary check, two per inner iteration (four iterations)
            // and two per outer iteration (two).
            Action<bool, string> check = delegate(bool ok, string message)
            {
                if (!ok) { throw new Exception("Source integration: " + message); }
                count++;
            };
            var serializer = new JavaScriptSerializer();
            check(XrayTunnel.ValidFile(XrayTunnel.BinaryPath,
                XrayTunnel.BinarySha256),
                "uses pinned core");
            foreach (bool usePool in new[] { true, false })
            {
                DeviceProfile profile = XrayPoolTests.Profile();
                // A fresh profile is made on each outer pass. Clearing XrayPool covers the no-pool
                // path, and the inner loop then flips FilterAds on this same object.
                if (!usePool) { profile.XrayPool = null; }
                foreach (bool filter in new[] { true, false })
                {
                    profile.FilterAds = filter;
                    string runtime = XrayTunnel.BuildConfig(profile, "Quaratra-Xray-a1b2c3d4",
                        "Wi-Fi", "192.168.50.21");
                    var document = serializer
                        .Deserialize<Dictionary<string, object>>(runtime);
                    var outs = ((IEnumerable)document["outbounds"])
                        .Cast<Dictionary<string, object>>().ToArray();
                    // Only vless and freedom outbounds must carry the address and others are
                    // ignored. An empty selection still passes All.
                    check(outs.Where(o => (string)o["protocol"] == "vless" ||
                        (string)o["protocol"] == "freedom")
                      .All(o => o.ContainsKey("sendThrough") &&
                        (string)o["sendThrough"] == "192.168.50.21"),
                      "runtime builder keeps binding in both DNS modes");
                    // Validation runs inside the using block, so the reservation is still held
                    // while the child process reads the patched config.
                    using (TunRuntimeProbe probe = TunRuntimeProbe.Reserve())
                    {
                        runtime = probe.Apply(runtime, usePool);
                        await Validate(runtime, check);
                    }
                }
                string config = TransportProbe.BuildConfig(profile, 19876,
                    new string('b', 64), "192.168.50.21");
                var parsed = serializer
                    .Deserialize<Dictionary<string, object>>(config);
                check(((IEnumerable)parsed["outbounds"]).Cast<Dictionary<string, object>>()
                    .Where(o => (string)o["protocol"] == "vless")
                    .All(o => o.ContainsKey("sendThrough") &&
                        (string)o["sendThrough"] == "192.168.50.21"),
                    "preflight builder uses the same physical source");
                await Validate(config, check);
            }
            return count;
        }

        private static async Task Validate(string config, Action<bool, string> check)
        {
            Process process = new Process();
            process.StartInfo = TransportProbe.StartInfo(true);
            using (process)
            {
                process.Start();
                // Both streams are drained before stdin is written, so a full output pipe cannot
                // stall the child while it waits for input.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                try
                {
                    await process.StandardInput.WriteAsync(config);
                    process.StandardInput.Close();
                    // WaitForExit blocks, so it runs on the thread pool. If the process is still
                    // running after ten seconds, the test fails rather than hanging.
                    if (!await Task.Run(delegate { return process.WaitForExit(10000); }))
                    {
                        throw new Exception("Source config validation timed out");
                    }
                    await Task.WhenAll(stdout, stderr);
                    check(process.ExitCode == 0,
                        "pinned Xray accepts source-bound config with protected runtime probe");
                }
                finally
                {
                    // Kills a child that is still running after a timeout or a failed write.
                    // Errors from a process that has already exited are swallowed.
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit(2000);
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
