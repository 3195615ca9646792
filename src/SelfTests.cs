using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quaratra
{
    /// <summary>
    /// Runs every built-in self-test suite for <c>--self-test</c>. Each suite returns its count of
    /// passed checks and throws on its first failure; one line is printed per suite, and the last
    /// line counts the suites as "N passed, N failed". Suites that build forms run on the calling
    /// STA thread; the others run on the thread pool, since a blocking wait on this thread would
    /// deadlock once a form has installed its synchronization context.
    /// </summary>
    internal static class SelfTests
    {
        internal static int Run()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var suites = new List<Tuple<string, bool, Func<int>>>
            {
                Pooled("AccountLifecycleTests", AccountLifecycleTests.Run),
                Ui("AuthenticationTests", AuthenticationTests.Run),
                Pooled("BootstrapTests", BootstrapTests.Run),
                Async("BrokerTests", BrokerTests.Run),
                Pooled("BrokerInstallerTests", BrokerInstallerTests.Run),
                Pooled("DesktopFeatureTests", DesktopFeatureTests.Run),
                Ui("DesktopNavigationTests", DesktopNavigationTests.Run),
                Pooled("DeviceKeysTests", DeviceKeysTests.Run),
                Pooled("FullVpnDiagnosticTests", FullVpnDiagnosticTests.Run),
                Async("FullVpnRecoveryTests", FullVpnRecoveryTests.Run),
                Pooled("OutboundSourceBindingTests", OutboundSourceBindingTests.Run),
                Ui("PasswordResetTests", PasswordResetTests.Run),
                Async("RussianRoutingTests", RussianRoutingTests.Run),
                Pooled("ServerMigrationTests", ServerMigrationTests.Run),
                Async("SourceBindingIntegrationTests", SourceBindingIntegrationTests.Run),
                Ui("SupportTests", SupportTests.Run),
                Async("SystemProxyFilterTests", SystemProxyFilterTests.Run),
                Async("SystemProxyTests", SystemProxyTests.Run),
                Ui("ThemeRenderingTests", ThemeRenderingTests.Run),
                // TransportProbeTests runs TransportFallbackTests, and VpnChecksTests runs XrayTests.
                Pooled("TransportProbeTests", TransportProbeTests.Run),
                Async("TunDataPathDiagnosticsTests", TunDataPathDiagnosticsTests.Run),
                Async("TunRouteDiagnosticsTests", TunRouteDiagnosticsTests.Run),
                Async("TunRuntimeProbeTests", TunRuntimeProbeTests.Run),
                Pooled("UpdateSelfTests", UpdateChecks),
                Pooled("VpnChecksTests", VpnChecksTests.Run),
                Async("XrayHttpsPoolTests", XrayHttpsPoolTests.Run),
                Async("XrayPoolTests", XrayPoolTests.Run),
            };
            int passed = 0, failed = 0;
            foreach (var suite in suites)
            {
                try
                {
                    int checks = suite.Item2 ? suite.Item3() : Task.Run(suite.Item3).GetAwaiter().GetResult();
                    Console.WriteLine(suite.Item1 + ": " + checks + " checks passed");
                    passed++;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(suite.Item1 + ": FAILED: " + ex.GetType().Name + ": " + ex.Message);
                    failed++;
                }
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            return failed == 0 ? 0 : 1;
        }

        private static int UpdateChecks()
        {
            int count = 0;
            UpdateSelfTests.Run((ok, message) =>
            {
                if (!ok) throw new Exception(message);
                count++;
            });
            return count;
        }

        private static Tuple<string, bool, Func<int>> Ui(string name, Func<int> run) { return Tuple.Create(name, true, run); }
        private static Tuple<string, bool, Func<int>> Pooled(string name, Func<int> run) { return Tuple.Create(name, false, run); }
        private static Tuple<string, bool, Func<int>> Async(string name, Func<Task<int>> run)
        {
            return Tuple.Create<string, bool, Func<int>>(name, false, () => run().GetAwaiter().GetResult());
        }
    }
}
