/*
 * Starts an external process in a new console with an environment block built from the start info,
 * and ties it to a job so that it ends together with its owner. A console Ctrl event can also ask
 * it to stop. Start creates the process suspended, passes it to KillOnCloseJob.Assign, and only
 * then resumes it, so the child runs no code before it belongs to the job. StopGracefully is
 * separate from the job. KillOnCloseJob.Dispose is the hard stop: on Windows it closes the job
 * handle, and on Unix it kills each tracked process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Quaratra {
 internal static class XrayNativeProcess {
  /// <summary>
  /// The field order and types must match the native startup structure, because Size is filled from
  /// the marshaled size of this struct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct StartupInfo { public uint Size; public string Reserved,Desktop,Title; public uint X,Y,XSize,YSize,XChars,YChars,Fill,Flags; public ushort ShowWindow,Reserved2Size; public IntPtr Reserved2,Input,Output,Error; }
  private struct ProcessInformation { public IntPtr Process,Thread; public uint ProcessId,ThreadId; }
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool CreateProcessW(string app,StringBuilder command,IntPtr processAttributes,IntPtr threadAttributes,bool inheritHandles,uint flags,IntPtr environment,string directory,ref StartupInfo startup,out ProcessInformation result);
  [DllImport("kernel32.dll",SetLastError=true)] private static extern uint ResumeThread(IntPtr thread);
  [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process,uint exitCode);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
  [DllImport("kernel32.dll")] private static extern bool AttachConsole(uint processId);
  [DllImport("kernel32.dll")] private static extern bool FreeConsole();
  [DllImport("kernel32.dll")] private static extern bool SetConsoleCtrlHandler(IntPtr handler,bool add);
  [DllImport("kernel32.dll")] private static extern bool GenerateConsoleCtrlEvent(uint kind,uint groupId);
  public static Process Start(ProcessStartInfo info,KillOnCloseJob job) {
   // The variables are sorted case-insensitively and joined with nulls, and the block ends with an
   // extra pair of nulls. For example, {PATH=a, Foo=b} becomes "Foo=b\0PATH=a\0\0", because F
   // sorts before P when case is ignored.
   string block=string.Join("\0",info.EnvironmentVariables.Keys.Cast<string>().OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).Select(key=>key+"="+info.EnvironmentVariables[key]))+"\0\0";
   // This unmanaged copy is freed in the finally block, whether or not the process starts.
   IntPtr environment=Marshal.StringToHGlobalUni(block);
   var startup=new StartupInfo{Size=(uint)Marshal.SizeOf(typeof(StartupInfo)),Flags=1,ShowWindow=0}; ProcessInformation result=new ProcessInformation();
   try {
    const uint suspended=0x00000004,newConsole=0x00000010,unicode=0x00000400;
    // The file name is quoted inside the command line so that a path with spaces stays one token,
    // and the arguments follow after a space. The unicode flag tells Windows that the environment
    // block is UTF-16, which matches StringToHGlobalUni.
    if(!CreateProcessW(info.FileName,new StringBuilder("\""+info.FileName+"\" "+info.Arguments),IntPtr.Zero,IntPtr.Zero,false,suspended|newConsole|unicode,environment,info.WorkingDirectory,ref startup,out result)) throw new InvalidOperationException("Windows не запустила компонент полного VPN.");
    // The process is reopened by id, so it has its own handle, and the raw thread and process
    // handles in result can be closed in the finally block.
    Process process=Process.GetProcessById((int)result.ProcessId);
    // The process joins the job while it is still suspended. ResumeThread returns 0xffffffff on
    // failure. Any failure here terminates the suspended child with exit code 1 before rethrowing,
    // so no process is left running outside the job.
    try { job.Assign(process); if(ResumeThread(result.Thread)==0xffffffff) throw new InvalidOperationException(); return process; }
    catch { TerminateProcess(result.Process,1); process.Dispose(); throw; }
   } finally { if(result.Thread!=IntPtr.Zero)CloseHandle(result.Thread); if(result.Process!=IntPtr.Zero)CloseHandle(result.Process); Marshal.FreeHGlobal(environment); }
  }
  /// <summary>
  /// This asks the process to stop by attaching to its console and sending a console Ctrl event. It
  /// returns without waiting if the process has exited, if the caller already has a console window,
  /// or if attaching fails. It waits at most 4000 ms and swallows every exception, so a caller that
  /// needs a certain stop must still dispose the job.
  /// </summary>
  public static void StopGracefully(Process process) {
   try {
    if(process.HasExited) return;
    if(GetConsoleWindow()!=IntPtr.Zero||!AttachConsole((uint)process.Id)) return;
    // Registering a null handler makes this process ignore Ctrl+C while it shares the child's
    // console, so the event does not end the caller as well. The finally block detaches from the
    // console and then restores normal Ctrl+C handling.
    try { SetConsoleCtrlHandler(IntPtr.Zero,true); if(GenerateConsoleCtrlEvent(0,0))process.WaitForExit(4000); }
    finally { FreeConsole(); SetConsoleCtrlHandler(IntPtr.Zero,false); }
   } catch {}
  }
 }
 /// <summary>
 /// One instance owns one job handle, or a list of processes on Unix. Disposing it ends every
 /// process assigned to it.
 /// </summary>
 internal sealed class KillOnCloseJob : IDisposable {
  private IntPtr handle;
  [StructLayout(LayoutKind.Sequential)] private struct IoCounters { public ulong ReadOperations,WriteOperations,OtherOperations,ReadBytes,WriteBytes,OtherBytes; }
  [StructLayout(LayoutKind.Sequential)] private struct BasicLimits { public long ProcessTime,JobTime; public uint Flags; public UIntPtr MinWorkingSet,MaxWorkingSet; public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass,SchedulingClass; }
  [StructLayout(LayoutKind.Sequential)] private struct ExtendedLimits { public BasicLimits Basic; public IoCounters Io; public UIntPtr ProcessMemory,JobMemory,PeakProcessMemory,PeakJobMemory; }
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes,string name);
  [DllImport("kernel32.dll",SetLastError=true)] private static extern bool SetInformationJobObject(IntPtr job,int kind,ref ExtendedLimits info,uint length);
  [DllImport("kernel32.dll",SetLastError=true)] private static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Flag 0x2000 is kill-on-job-close, and info class 9 is the extended limit structure, so the
  /// struct layout must match the native one.
  /// </summary>
  // Mono on Unix has no job objects: the job keeps its processes and kills them when it is closed.
  private static readonly bool Unix=Environment.OSVersion.Platform==PlatformID.Unix; private readonly System.Collections.Generic.List<Process> members=new System.Collections.Generic.List<Process>();
  /// <summary>
  /// If creating or configuring the job fails, Dispose closes any handle already created before the
  /// exception is thrown.
  /// </summary>
  public KillOnCloseJob() { if(Unix)return; handle=CreateJobObject(IntPtr.Zero,null); var p=new ExtendedLimits(); p.Basic.Flags=0x00002000; if(handle==IntPtr.Zero||!SetInformationJobObject(handle,9,ref p,(uint)Marshal.SizeOf(typeof(ExtendedLimits)))){Dispose();throw new InvalidOperationException("Не удалось настроить безопасную остановку сетевого компонента.");} }
  /// <summary>
  /// On Windows this throws if the process cannot be put into the job. On Unix it only records the
  /// process, which Dispose will later kill.
  /// </summary>
  public void Assign(Process process) { if(Unix){lock(members)members.Add(process);return;} if(!AssignProcessToJobObject(handle,process.Handle))throw new InvalidOperationException("Не удалось привязать сетевой компонент к приложению."); }
  /// <summary>
  /// Dispose can run more than once, because the handle is reset to zero and the list is cleared.
  /// Each kill swallows its own error, so one process that cannot be killed does not stop the rest.
  /// The finalizer runs the same cleanup if Dispose was never called.
  /// </summary>
  public void Dispose() { lock(members){foreach(var member in members)try{if(!member.HasExited)member.Kill();}catch{} members.Clear();} if(handle!=IntPtr.Zero)CloseHandle(handle);handle=IntPtr.Zero;GC.SuppressFinalize(this); } ~KillOnCloseJob() { Dispose(); }
 }
}
