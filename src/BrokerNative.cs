using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Quaratra
{
    /// <summary>
    /// The service-manager and pipe calls of the broker, its installer and its client. Mono on Unix
    /// has no service manager and no pipe ACLs: there a pipe is a Unix socket whose peer process and
    /// uid come from SO_PEERCRED, and no broker service is installed.
    /// </summary>
    internal static class BrokerNative
    {
        static bool Unix { get { return Environment.OSVersion.Platform == PlatformID.Unix; } }
        [StructLayout(LayoutKind.Sequential)] internal struct ServiceStatusProcess { internal uint Type,State,Accepted,Win32Exit,ServiceExit,Checkpoint,WaitHint,ProcessId,Flags; }
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct ServiceConfig { internal uint Type,Start,ErrorControl; internal string Binary,Group; internal uint Tag; internal string Dependencies,Account,Display; }
        [StructLayout(LayoutKind.Sequential)] struct SecurityAttributes { internal int Length; internal IntPtr Descriptor; internal int Inherit; }
        [StructLayout(LayoutKind.Sequential)] struct PeerCredentials { internal int Pid; internal uint Uid,Gid; }
        [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="OpenSCManagerW")] internal static extern IntPtr OpenSCManager(string machine,string database,uint access);
        [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="OpenServiceW")] internal static extern IntPtr OpenService(IntPtr manager,string name,uint access);
        [DllImport("advapi32.dll",SetLastError=true)] internal static extern bool CloseServiceHandle(IntPtr handle);
        [DllImport("advapi32.dll",SetLastError=true)] internal static extern bool QueryServiceStatusEx(IntPtr service,int level,out ServiceStatusProcess status,int size,out int needed);
        [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="QueryServiceConfigW")] static extern bool QueryServiceConfig(IntPtr service,IntPtr buffer,int size,out int needed);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="CreateNamedPipeW")] static extern SafePipeHandle CreateNamedPipe(string name,uint openMode,uint pipeMode,uint instances,uint outBuffer,uint inBuffer,uint timeout,ref SecurityAttributes attributes);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe,out uint process);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe,out uint process);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool ProcessIdToSessionId(uint process,out uint session);
        [DllImport("libc",SetLastError=true)] static extern int getsockopt(IntPtr socket,int level,int name,out PeerCredentials credentials,ref int size);

        /// <summary>
        /// Only exactly the quoted installed executable with the single service switch.
        /// </summary>
        internal static bool ExpectedImage(string image) { return image=="\""+BrokerContract.Executable+"\" --broker-service"; }

        /// <summary>
        /// Throws unless the service is the canonical broker: its own process, LocalSystem, the
        /// expected image.
        /// </summary>
        internal static void ValidateService(IntPtr service)
        {
            int needed;
            QueryServiceConfig(service,IntPtr.Zero,0,out needed);
            IntPtr buffer=Marshal.AllocHGlobal(Math.Max(needed,1));
            try
            {
                if(!QueryServiceConfig(service,buffer,needed,out needed))throw new Win32Exception(Marshal.GetLastWin32Error());
                ServiceConfig config=(ServiceConfig)Marshal.PtrToStructure(buffer,typeof(ServiceConfig));
                if(config.Type!=0x10||!ExpectedImage(config.Binary)||!string.Equals(config.Account,"LocalSystem",StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException();
            }
            finally{Marshal.FreeHGlobal(buffer);}
        }

        /// <summary>
        /// The running broker's process id; 0 when it is not installed or not running. A service of
        /// that name that is not the canonical broker throws.
        /// </summary>
        internal static uint ServiceProcessId()
        {
            // No service manager on Unix, so no broker is installed there.
            if(Unix)return 0;
            // Connect access to the manager; query config and status on the service, which the
            // service ACL grants to authenticated users.
            IntPtr manager=OpenSCManager(null,null,1);
            if(manager==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                IntPtr service=OpenService(manager,"QuaratraVPNBroker",5);
                if(service==IntPtr.Zero)
                {
                    int error=Marshal.GetLastWin32Error();
                    if(error==1060)return 0;
                    throw new Win32Exception(error);
                }
                try
                {
                    ValidateService(service);
                    ServiceStatusProcess status;int needed;
                    if(!QueryServiceStatusEx(service,0,out status,Marshal.SizeOf(typeof(ServiceStatusProcess)),out needed))throw new Win32Exception(Marshal.GetLastWin32Error());
                    return status.State==4?status.ProcessId:0;
                }
                finally{CloseServiceHandle(service);}
            }
            finally{CloseServiceHandle(manager);}
        }

        /// <summary>
        /// Whether the process serving this connected pipe is the given one.
        /// </summary>
        internal static bool ServerMatches(NamedPipeClientStream pipe,uint process)
        {
            uint server;
            if(Unix)return (uint)Peer(pipe.SafePipeHandle).Pid==process;
            return GetNamedPipeServerProcessId(pipe.SafePipeHandle,out server)&&server==process;
        }

        /// <summary>
        /// Authenticated users may read and write the pipe but not create instances, change its ACL
        /// or take it over; LocalSystem has full control.
        /// </summary>
        internal static PipeSecurity Security()
        {
            PipeSecurity security=new PipeSecurity();
            security.SetAccessRuleProtection(true,false);
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null),PipeAccessRights.ReadWrite|PipeAccessRights.Synchronize,AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// A local-only byte-mode server instance. The first instance fails when the name already
        /// exists, so another process cannot squat the broker's name first.
        /// </summary>
        internal static NamedPipeServerStream CreateServer(string name,bool firstInstance,PipeSecurity security)
        {
            if(Unix)
            {
                if(firstInstance&&File.Exists(UnixPipe(name)))throw new IOException();
                return new NamedPipeServerStream(name,PipeDirection.InOut,NamedPipeServerStream.MaxAllowedServerInstances,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
            }
            byte[] descriptor=(security??Security()).GetSecurityDescriptorBinaryForm();
            GCHandle pinned=GCHandle.Alloc(descriptor,GCHandleType.Pinned);
            try
            {
                SecurityAttributes attributes=new SecurityAttributes{Length=Marshal.SizeOf(typeof(SecurityAttributes)),Descriptor=pinned.AddrOfPinnedObject()};
                // Duplex and overlapped, plus FILE_FLAG_FIRST_PIPE_INSTANCE for the first; byte
                // mode with PIPE_REJECT_REMOTE_CLIENTS.
                SafePipeHandle handle=CreateNamedPipe(@"\\.\pipe\"+name,0x40000003u|(firstInstance?0x80000u:0),8,255,8192,8192,0,ref attributes);
                if(handle.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());
                return new NamedPipeServerStream(PipeDirection.InOut,true,false,handle);
            }
            finally{pinned.Free();}
        }

        /// <summary>
        /// The connected client's account, logon session and process, with a fresh channel id.
        /// </summary>
        internal static BrokerActor Actor(NamedPipeServerStream pipe)
        {
            uint process,session;string sid=null;
            if(Unix)
            {
                // The uid stands in for the SID under the Unix-user authority, as LocalStore.CurrentUser.
                PeerCredentials peer=Peer(pipe.SafePipeHandle);
                process=(uint)peer.Pid;session=(uint)Process.GetProcessById(peer.Pid).SessionId;sid="S-1-22-1-"+peer.Uid;
            }
            else
            {
                if(!GetNamedPipeClientProcessId(pipe.SafePipeHandle,out process)||!ProcessIdToSessionId(process,out session))throw new Win32Exception(Marshal.GetLastWin32Error());
                pipe.RunAsClient(delegate{using(WindowsIdentity client=WindowsIdentity.GetCurrent(true))sid=client.User.Value;});
            }
            return new BrokerActor{Sid=sid,SessionId=(int)session,ProcessId=(int)process,ChannelId=Guid.NewGuid()};
        }

        /// <summary>
        /// The access a pipe client asks for. Mono on Unix accepts only read and write data there; the
        /// rest are Windows ACL rights.
        /// </summary>
        internal static PipeAccessRights Rights(PipeAccessRights rights) { return Unix?rights&(PipeAccessRights.ReadData|PipeAccessRights.WriteData):rights; }

        /// <summary>
        /// Mono keeps a pipe as a Unix socket at this path while a server holds the name.
        /// </summary>
        static string UnixPipe(string name) { return Path.Combine(Path.GetTempPath(),"CoreFxPipe_"+name); }

        static PeerCredentials Peer(SafePipeHandle pipe)
        {
            // SOL_SOCKET 1, SO_PEERCRED 17 (Linux).
            PeerCredentials peer;int size=Marshal.SizeOf(typeof(PeerCredentials));
            if(getsockopt(pipe.DangerousGetHandle(),1,17,out peer,ref size)!=0)throw new Win32Exception(Marshal.GetLastWin32Error());
            return peer;
        }
    }
}
