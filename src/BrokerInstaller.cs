/*
 * Installs, stops or removes the privileged broker Windows service through Service Control Manager
 * calls, and first checks that the files it trusts cannot be redirected or changed by ordinary
 * users. The path checks reject reparse points on a folder and all its ancestors, then require
 * each checked folder or file to have an owner of SYSTEM, Administrators or TrustedInstaller, and
 * a DACL that lets no other principal write, delete or re-permission it. PrepareUpdate, Install
 * and Remove run these checks before touching the service and turn every exception into exit code
 * 20. PrepareUpdate and Remove return 10 when InstallerCleanup.AppRunning() reports the desktop
 * app is running, and 0 means success. BrokerInstallerTests runs self-checks of SafeAcl and the
 * image-path matcher, and on Unix it also checks cross-process presence detection.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
namespace Quaratra
{
    internal static class BrokerInstaller
    {
        /// <summary>
        /// Service and SCM access masks passed to OpenService and OpenSCManager; ServiceAll is the
        /// full service access mask used when creating or configuring the broker.
        /// </summary>
        const uint ServiceAll = 0xF01FF, QueryConfig = 1, QueryStatus = 4, StopRight = 0x20, DeleteRight = 0x10000;
        internal const string TrustedInstaller="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
        /// <summary>
        /// Matches the Win32 SERVICE_STATUS layout field by field, because ControlService writes
        /// into it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct ServiceStatus { internal uint Type,State,Accepted,Win32Exit,ServiceExit,Checkpoint,WaitHint; }
        [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr CreateService(IntPtr manager,string name,string display,uint access,uint type,uint start,uint error,string binary,string group,IntPtr tag,string dependencies,string account,string password);
        [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool ChangeServiceConfig(IntPtr service,uint type,uint start,uint error,string binary,string group,IntPtr tag,string dependencies,string account,string password,string display);
        [DllImport("advapi32.dll",SetLastError=true)] static extern bool ControlService(IntPtr service,uint control,out ServiceStatus status);
        [DllImport("advapi32.dll",SetLastError=true)] static extern bool StartService(IntPtr service,int count,IntPtr args);
        [DllImport("advapi32.dll",SetLastError=true)] static extern bool DeleteService(IntPtr service);
        [DllImport("advapi32.dll",SetLastError=true)] static extern bool SetServiceObjectSecurity(IntPtr service,uint information,byte[] descriptor);
        /// <summary>
        /// LocalSystem, the built-in Administrators group and TrustedInstaller are the only
        /// principals allowed to own a checked object or to hold mutating rights on it.
        /// </summary>
        static bool TrustedSid(string sid){return sid=="S-1-5-18"||sid=="S-1-5-32-544"||sid==TrustedInstaller;}
        /// <summary>
        /// Returns false, or throws from a cast or parse, whenever the descriptor could let an
        /// untrusted principal change the object; the caller treats either outcome as a rejection.
        /// </summary>
        internal static bool SafeAcl(FileSystemSecurity security)
        {
            RawSecurityDescriptor raw=new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(),0);
            // A null DACL grants everyone full access and an absent DACL cannot be judged, so both
            // are rejected; an empty but present DACL passes and grants no one access.
            if((raw.ControlFlags&ControlFlags.DiscretionaryAclPresent)==0||raw.DiscretionaryAcl==null)return false;
            // An untrusted owner is rejected even with a clean DACL, because an owner can always
            // rewrite the DACL.
            if(!TrustedSid(((SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier))).Value))return false;
            // These rights let a principal modify contents, attributes or permissions, or delete
            // the object; read and execute rights are not in the set.
            const FileSystemRights forbidden=FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
            foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))
            {
                string sid=((SecurityIdentifier)rule.IdentityReference).Value;
                // An inherit-only Creator Owner entry does not apply to this object itself, and on
                // children it is replaced by the creating owner, who must pass the owner check
                // anyway; inherit-only entries for any other SID are still judged.
                bool creator=sid=="S-1-3-0" && (rule.PropagationFlags&PropagationFlags.InheritOnly)!=0;
                // Deny entries are skipped, because they can only remove rights; a single allowing
                // entry with a forbidden right for an untrusted SID rejects the whole descriptor.
                if(rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&forbidden)!=0&&!TrustedSid(sid)&&!creator)return false;
            }
            return true;
        }
        /// <summary>
        /// Throws UnauthorizedAccessException when the path is a reparse point, is a file where a
        /// directory was expected or the reverse, or fails SafeAcl; a missing path throws from
        /// File.GetAttributes.
        /// </summary>
        static void CheckPath(string path,bool directory)
        {
            FileAttributes attributes=File.GetAttributes(path);
            if((attributes&FileAttributes.ReparsePoint)!=0||directory!=((attributes&FileAttributes.Directory)!=0))throw new UnauthorizedAccessException();
            FileSystemSecurity acl;
            // Mono on Unix keeps no Windows ACLs, so there only the checks above apply.
            try{acl=directory?(FileSystemSecurity)Directory.GetAccessControl(path):File.GetAccessControl(path);}catch(PlatformNotSupportedException){return;}
            if(!SafeAcl(acl))throw new UnauthorizedAccessException();
        }
        /// <summary>
        /// With requireFiles false, an absent install folder or subfolder is tolerated so that a
        /// partial install can still be checked; with true, every expected folder must exist and
        /// both shipped binaries must match their SHA-256 values.
        /// </summary>
        internal static void ProtectedTree(bool requireFiles)
        {
            string folder=BrokerContract.InstallFolder;
            // Walks from the folder up to the root, so a junction or symlink anywhere on the path,
            // not just at the leaf, causes a rejection; ancestors that do not exist are skipped.
            for(DirectoryInfo walk=new DirectoryInfo(folder);walk!=null;walk=walk.Parent)
                if(walk.Exists&&(walk.Attributes&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException();
            if(!Directory.Exists(folder)){if(requireFiles)throw new DirectoryNotFoundException();return;}
            CheckPath(folder,true);
            // The components folder is checked before the xray folder inside it, so a parent is
            // vetted before its child.
            foreach(string child in new[]{Path.Combine(folder,"components"),Path.Combine(folder,"components","xray")})
                if(Directory.Exists(child))CheckPath(child,true);else if(requireFiles)throw new DirectoryNotFoundException();
            // Only the top level of each folder is checked; files in deeper subfolders are not
            // visited here.
            foreach(string file in Directory.GetFiles(folder,"*",SearchOption.TopDirectoryOnly))CheckPath(file,false);
            string xrayFolder=Path.Combine(folder,"components","xray");
            if(Directory.Exists(xrayFolder))foreach(string file in Directory.GetFiles(xrayFolder,"*",SearchOption.TopDirectoryOnly))CheckPath(file,false);
            if(requireFiles)
            {
                CheckPath(BrokerContract.Executable,false);
                // A hash mismatch for either binary is reported as UnauthorizedAccessException,
                // like an ACL failure.
                if(!XrayTunnel.ValidFile(Path.Combine(xrayFolder,"xray.exe"),XrayTunnel.BinarySha256)||!XrayTunnel.ValidFile(Path.Combine(xrayFolder,"wintun.dll"),XrayTunnel.WintunSha256))throw new UnauthorizedAccessException();
            }
        }
        /// <summary>
        /// Refuses to run unless this assembly is the installed executable, and optionally unless
        /// the process runs as LocalSystem, then applies the strict ProtectedTree check.
        /// </summary>
        internal static void TrustedInstallation(bool requireSystem)
        {
            // The comparison ignores case because Windows paths are case-insensitive; a copy run
            // from a temporary or portable location fails here.
            if(!string.Equals(Path.GetFullPath(Assembly.GetExecutingAssembly().Location),BrokerContract.Executable,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException();
            using(WindowsIdentity current=WindowsIdentity.GetCurrent()) if(requireSystem&&(current.User==null||current.User.Value!="S-1-5-18"))throw new UnauthorizedAccessException();
            ProtectedTree(true);
        }
        /// <summary>
        /// Creates the machine config folder with a protected DACL when it is missing, then checks
        /// the whole tree below it; the caller must be an administrator.
        /// </summary>
        internal static void TrustedMachineRuntime()
        {
            RequireAdministrator();
            string folder=Engine.ConfigFolder;
            for(DirectoryInfo walk=new DirectoryInfo(folder);walk!=null;walk=walk.Parent)
                if(walk.Exists&&(walk.Attributes&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException();
            if(!Directory.Exists(folder))
            {
                DirectorySecurity acl=new DirectorySecurity();
                // Protection turns off inheritance from the parent, so only the two full-control
                // entries added below apply, and Administrators is set as owner so the folder
                // passes SafeAcl.
                acl.SetAccessRuleProtection(true,false);acl.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));
                foreach(WellKnownSidType sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})
                    acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                Directory.CreateDirectory(folder,acl);
            }
            // The counter starts at 0 and is shared by reference across the whole recursion, so
            // the 512 limit covers the entire tree and not each folder.
            int entries=0;CheckRuntimeChildren(folder,0,ref entries);
        }
        /// <summary>
        /// Counts each directory visit and each file; with depth 0 for the root, a folder nested
        /// nine levels down or a 513th entry throws.
        /// </summary>
        static void CheckRuntimeChildren(string folder,int depth,ref int count)
        {
            if(depth>8||++count>512)throw new UnauthorizedAccessException();
            CheckPath(folder,true);
            foreach(string child in Directory.EnumerateFileSystemEntries(folder))
            {
                FileAttributes attributes=File.GetAttributes(child);
                if((attributes&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException();
                // Reparse points are rejected before recursion, so the walk never follows a link
                // out of the tree.
                if((attributes&FileAttributes.Directory)!=0)CheckRuntimeChildren(child,depth+1,ref count);
                else{if(++count>512)throw new UnauthorizedAccessException();CheckPath(child,false);}
            }
        }
        static void RequireAdministrator(){if(!Engine.IsAdministrator)throw new UnauthorizedAccessException();}
        /// <summary>
        /// Throws Win32Exception with the last error when the manager cannot be opened; the caller
        /// must close the returned handle.
        /// </summary>
        static IntPtr Manager(uint access)
        {
            IntPtr manager=BrokerNative.OpenSCManager(null,null,access);
            if(manager==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
            return manager;
        }
        /// <summary>
        /// Returns IntPtr.Zero only when the service does not exist (error 1060); other open
        /// failures throw, and a handle that fails ValidateService is closed before the exception
        /// is rethrown.
        /// </summary>
        static IntPtr Existing(IntPtr manager,uint access)
        {
            IntPtr service=BrokerNative.OpenService(manager,"QuaratraVPNBroker",access);
            if(service==IntPtr.Zero)
            {
                int error=Marshal.GetLastWin32Error();
                if(error==1060)return IntPtr.Zero;
                throw new Win32Exception(error);
            }
            try { BrokerNative.ValidateService(service);return service; }
            catch { BrokerNative.CloseServiceHandle(service);throw; }
        }
        /// <summary>
        /// Returns the current state code from QueryServiceStatusEx info level 0: 1 stopped, 3 stop
        /// pending, 4 running.
        /// </summary>
        static uint State(IntPtr service)
        {
            BrokerNative.ServiceStatusProcess status;int needed;
            if(!BrokerNative.QueryServiceStatusEx(service,0,out status,Marshal.SizeOf(typeof(BrokerNative.ServiceStatusProcess)),out needed))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return status.State;
        }
        /// <summary>
        /// Polls every 150 ms and throws TimeoutException only after a read still differs from the
        /// target and more than the given seconds have passed.
        /// </summary>
        static void WaitState(IntPtr service,uint target,int seconds)
        {
            Stopwatch timer=Stopwatch.StartNew();
            while(State(service)!=target)
            {
                if(timer.Elapsed.TotalSeconds>seconds)throw new System.TimeoutException();
                Thread.Sleep(150);
            }
        }
        /// <summary>
        /// Already stopped returns at once; stop pending skips the stop control and only waits.
        /// </summary>
        static void Stop(IntPtr service)
        {
            uint state=State(service);
            if(state==1)return;
            ServiceStatus unused;
            // Error 1062 means the service is not active, so a service that stopped between the
            // query and the control is not treated as a failure.
            if(state!=3&&!ControlService(service,1,out unused)&&Marshal.GetLastWin32Error()!=1062)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Waits up to 45 seconds for the stopped state.
            WaitState(service,1,45);
        }
        /// <summary>
        /// Stops the broker service and, when the Engine service reports a status, disconnects it,
        /// so that files can be replaced; returns 0 on success, 10 if the app is running and 20 on
        /// any error.
        /// </summary>
        internal static int PrepareUpdate()
        {
            try
            {
                RequireAdministrator();
                if(InstallerCleanup.AppRunning())return 10;
                // Uses the lenient check here because an update may find some installed files
                // missing.
                ProtectedTree(false);
                IntPtr manager=Manager(QueryConfig);
                try
                {
                    IntPtr service=Existing(manager,QueryConfig|QueryStatus|StopRight);
                    if(service!=IntPtr.Zero) try{Stop(service);}finally{BrokerNative.CloseServiceHandle(service);}
                }
                finally{BrokerNative.CloseServiceHandle(manager);}
                // Before disconnecting, the runtime folder and the folder holding
                // Engine.WireGuardPath are vetted in the same way as the install tree.
                if(Engine.Status().HasValue)
                {
                    // Do not stop an unrelated manual WireGuardTunnel service: require ownership first.
                    if(!Engine.OwnedService())throw new UnauthorizedAccessException();
                    TrustedMachineRuntime();
                    string folder=Path.GetDirectoryName(Engine.WireGuardPath);
                    for(DirectoryInfo walk=new DirectoryInfo(folder);walk!=null;walk=walk.Parent)
                        if(walk.Exists&&(walk.Attributes&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException();
                    CheckPath(folder,true);
                    CheckPath(Engine.WireGuardPath,false);
                    // Blocks on the asynchronous disconnect, because this method returns a process
                    // exit code synchronously.
                    Engine.Disconnect().GetAwaiter().GetResult();
                }
                return 0;
            }
            catch{return 20;}
        }
        /// <summary>
        /// Creates the broker service when it is missing, then rewrites its configuration, ACL and
        /// start state, so a pre-existing service converges to the same settings; returns 0 or 20.
        /// </summary>
        internal static int Install()
        {
            try
            {
                // The install tree is checked leniently here, yet without requiring SYSTEM, so an
                // administrator can run it.
                RequireAdministrator();TrustedInstallation(false);TrustedMachineRuntime();
                // Access value 3 combines SCM connect and create-service rights, which
                // CreateService needs.
                IntPtr manager=Manager(3);
                try
                {
                    IntPtr service=Existing(manager,ServiceAll);
                    if(service==IntPtr.Zero)
                    {
                        // Own-process type (0x10), automatic start (2) and normal error control
                        // (1) under LocalSystem; the quoted executable path keeps a path with
                        // spaces from being split.
                        service=CreateService(manager,"QuaratraVPNBroker","Поток — подключение VPN",ServiceAll,0x10,2,1,"\""+BrokerContract.Executable+"\" --broker-service",null,IntPtr.Zero,null,"LocalSystem",null);
                        if(service==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    try
                    {
                        // The service is stopped before reconfiguring, so the new binary path
                        // takes effect on the next start.
                        BrokerNative.ValidateService(service);Stop(service);
                        if(!ChangeServiceConfig(service,0x10,2,1,"\""+BrokerContract.Executable+"\" --broker-service",null,IntPtr.Zero,null,"LocalSystem",null,"Поток — подключение VPN"))throw new Win32Exception(Marshal.GetLastWin32Error());
                        // Protected DACL: SYSTEM and Administrators get full access, and
                        // authenticated users may only query config and status, list dependents
                        // and read the descriptor, so they cannot stop or reconfigure the service.
                        RawSecurityDescriptor serviceAcl=new RawSecurityDescriptor("D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;CCLCLORC;;;AU)");
                        byte[] descriptor=new byte[serviceAcl.BinaryLength];serviceAcl.GetBinaryForm(descriptor,0);
                        // Information flag 4 applies only the DACL part of the descriptor.
                        if(!SetServiceObjectSecurity(service,4,descriptor))throw new Win32Exception(Marshal.GetLastWin32Error());
                        // Error 1056 means the service is already running, which counts as
                        // success; then up to 20 seconds are allowed to reach the running state.
                        if(!StartService(service,0,IntPtr.Zero)&&Marshal.GetLastWin32Error()!=1056)throw new Win32Exception(Marshal.GetLastWin32Error());
                        WaitState(service,4,20);
                    }
                    finally{BrokerNative.CloseServiceHandle(service);}
                }
                finally{BrokerNative.CloseServiceHandle(manager);}
                return 0;
            }
            catch{return 20;}
        }
        /// <summary>
        /// Stops and deletes the broker service if it exists; a missing service still returns 0,
        /// the running app returns 10 and any error returns 20.
        /// </summary>
        internal static int Remove()
        {
            try
            {
                RequireAdministrator();TrustedInstallation(false);
                if(InstallerCleanup.AppRunning())return 10;
                IntPtr manager=Manager(QueryConfig);
                try
                {
                    IntPtr service=Existing(manager,QueryConfig|QueryStatus|StopRight|DeleteRight);
                    if(service!=IntPtr.Zero)
                    {
                        // Deletion is requested only after the stop has completed, and the handle
                        // is closed even when either step throws.
                        try{Stop(service);if(!DeleteService(service))throw new Win32Exception(Marshal.GetLastWin32Error());}
                        finally{BrokerNative.CloseServiceHandle(service);}
                    }
                }
                finally{BrokerNative.CloseServiceHandle(manager);}
                return 0;
            }
            catch{return 20;}
        }
    }
    /// <summary>
    /// Self-checks that throw on the first failed expectation and otherwise return the count of
    /// passed checks.
    /// </summary>
    internal static class BrokerInstallerTests
    {
        const string User="S-1-5-21-111-222-333-1001";
        /// <summary>
        /// Builds a protected descriptor with the given owner and full control for SYSTEM and
        /// Administrators only, the baseline that SafeAcl accepts.
        /// </summary>
        static DirectorySecurity Acl(string owner="S-1-5-32-544")
        {
            DirectorySecurity acl=new DirectorySecurity();
            acl.SetOwner(new SecurityIdentifier(owner));acl.SetAccessRuleProtection(true,false);
            foreach(string sid in new[]{"S-1-5-18","S-1-5-32-544"})
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            return acl;
        }
        /// <summary>
        /// Counts an exception from SafeAcl as a rejection, matching how CheckPath treats it.
        /// </summary>
        static bool Rejected(FileSystemSecurity acl){try{return !BrokerInstaller.SafeAcl(acl);}catch{return true;}}
        public static int Run()
        {
            int passed=0;Action<bool,string> check=delegate(bool ok,string text){if(!ok)throw new Exception(text);passed++;};
            // Each of the three trusted owners must pass with the baseline ACL.
            foreach(string owner in new[]{"S-1-5-18","S-1-5-32-544",BrokerInstaller.TrustedInstaller})check(BrokerInstaller.SafeAcl(Acl(owner)),"trusted runtime owner plus only system/admin write is accepted");
            check(Rejected(Acl(User)),"changing DACL alone must not trust an ordinary owner with implicit WriteDACL");
            check(Rejected(new DirectorySecurity()),"missing owner cannot be considered trusted");
            DirectorySecurity readOnly=Acl("S-1-5-32-544");readOnly.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null),FileSystemRights.ReadAndExecute,AccessControlType.Allow));
            check(BrokerInstaller.SafeAcl(readOnly),"read and execute permission does not permit mutation of privileged files");
            foreach(FileSystemRights right in new[]{FileSystemRights.WriteData,FileSystemRights.AppendData,FileSystemRights.WriteAttributes,FileSystemRights.WriteExtendedAttributes,FileSystemRights.Delete,FileSystemRights.DeleteSubdirectoriesAndFiles,FileSystemRights.ChangePermissions,FileSystemRights.TakeOwnership})
            {
                DirectorySecurity hostile=Acl("S-1-5-32-544");hostile.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(User),right,AccessControlType.Allow));
                check(Rejected(hostile),"ordinary principal mutation right is rejected: "+right);
            }
            // Only Creator Owner is exempt for inherit-only entries, so an inherit-only write for
            // Authenticated Users must still fail.
            DirectorySecurity inheritOnly=Acl("S-1-5-32-544");inheritOnly.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null),FileSystemRights.WriteData,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.InheritOnly,AccessControlType.Allow));
            check(Rejected(inheritOnly),"inherit-only write must not make future SYSTEM config files writable by ordinary users");
            DirectorySecurity denied=Acl("S-1-5-32-544");denied.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(User),FileSystemRights.FullControl,AccessControlType.Deny));
            check(BrokerInstaller.SafeAcl(denied),"deny ACE cannot expand mutation privileges");
            // The descriptor is built from raw bytes because DirectorySecurity cannot otherwise
            // express a DACL that is marked present yet null.
            DirectorySecurity nullDacl=new DirectorySecurity();RawSecurityDescriptor rd=new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent,new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),null,null,null);byte[] rb=new byte[rd.BinaryLength];rd.GetBinaryForm(rb,0);nullDacl.SetSecurityDescriptorBinaryForm(rb);check(Rejected(nullDacl),"null DACL must not be confused with an empty restrictive DACL");
            DirectorySecurity absent=new DirectorySecurity();
            // The control flags leave DiscretionaryAclPresent unset, so SafeAcl must reject it on
            // the flag check.
            RawSecurityDescriptor ad=new RawSecurityDescriptor(ControlFlags.None,new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),null,null,null);byte[] ab=new byte[ad.BinaryLength];ad.GetBinaryForm(ab,0);absent.SetSecurityDescriptorBinaryForm(ab);
            check(Rejected(absent),"absent discretionary ACL cannot be trusted");
            DirectorySecurity empty=new DirectorySecurity();
            empty.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));empty.SetAccessRuleProtection(true,false);
            // A protected descriptor with no access entries still has a present, non-null DACL and
            // must pass.
            check(BrokerInstaller.SafeAcl(empty),"an actual empty DACL grants no ordinary user write access");
            string expected="\""+BrokerContract.Executable+"\" --broker-service";
            // ExpectedImage must accept exactly the quoted executable followed by --broker-service
            // and reject every variant in the list below.
            check(BrokerNative.ExpectedImage(expected),"only canonical quoted broker image is recognized");
            foreach(string observed in new[]{expected+" --extra","\""+BrokerContract.Executable+"\" --self-test",Path.Combine(Path.GetTempPath(),"Quaratra.exe")+" --broker-service","\""+BrokerContract.Executable+".other\" --broker-service","cmd.exe /c "+expected})
                check(!BrokerNative.ExpectedImage(observed),"noncanonical, extra argument and shell service image rejected");
            // Runs only when the tests are not executing from the installed path; there
            // TrustedInstallation must refuse.
            if(!string.Equals(Path.GetFullPath(Assembly.GetExecutingAssembly().Location),BrokerContract.Executable,StringComparison.OrdinalIgnoreCase))
            {
                bool rejectedPrivileged=false;try{BrokerInstaller.TrustedInstallation(false);}catch(UnauthorizedAccessException){rejectedPrivileged=true;}
                check(rejectedPrivileged,"temporary/portable helper cannot claim to be the installed privileged service executable");
            }
            // Mono on Unix: the desktop's presence lock is seen by an installer mode run with another temp folder.
            if(UnixMutex.Unix)
            {
                // Holds the presence lock in this process, so the child should see the app as
                // running.
                UnixMutex.Take(InstallerCleanup.PresenceName,0);
                var start=new ProcessStartInfo("mono","\""+Assembly.GetExecutingAssembly().Location+"\" --prepare-broker-update"){UseShellExecute=false};
                // A fresh TMPDIR checks that presence detection does not depend on a shared temp
                // folder.
                start.EnvironmentVariables["TMPDIR"]=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"))).FullName;
                // Exit code 10 is PrepareUpdate's app-running result.
                using(var child=Process.Start(start)){child.WaitForExit();check(child.ExitCode==10,"installer modes see the running desktop app across temp folders");}
            }
            return passed;
        }
    }
}
