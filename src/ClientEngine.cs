using Microsoft.Win32;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Quaratra {
/// <summary>
/// Adapter over the machine-wide tunnel. Error exposes only "failed" or null, never the underlying
/// message.
/// </summary>
// IBrokerRuntime is declared once, in DesktopContext.cs; this identical copy stays out of the build.
#if STALE_COPY
interface IBrokerRuntime { bool Active { get; } bool Connected { get; } bool AccessCurrent { get; } string Error { get; } string Diagnostic { get; } Task Start(DeviceProfile profile,CancellationToken cancellation); Task Stop(); void Clear(); }
#endif
sealed class BrokerRuntime : IBrokerRuntime {
 public bool Active { get { return Engine.FullActive; } }
 public bool Connected { get { return Engine.FullConnected; } }
 public bool AccessCurrent { get { return Engine.FullAccessCurrent; } }
 public string Error { get { return Engine.LastFullError==null?null:"failed"; } }
 public string Diagnostic { get { return FullVpnDiagnostic.LastReport; } }
 /// <summary>
 /// The runtime check runs before anything else, so an earlier diagnostic is cleared only when a
 /// start actually proceeds.
 /// </summary>
 public Task Start(DeviceProfile profile,CancellationToken cancellation){BrokerInstaller.TrustedMachineRuntime();FullVpnDiagnostic.Clear();return Engine.ConnectLocal(profile,cancellation,true);}
 /// <summary>
 /// Stopping an inactive tunnel completes immediately instead of disconnecting.
 /// </summary>
 public Task Stop(){return Engine.FullActive?Engine.Disconnect():Task.FromResult(0);}
 public void Clear(){BrokerInstaller.TrustedMachineRuntime();LocalMachineData.Clear();FullVpnDiagnostic.Clear();}
}
}
