/*
 * Checks the identity of processes and controls the LanviTia Windows service through P/Invoke into
 * kernel32 and advapi32. ProcessIdentity opens a process by pid and rejects it unless its image
 * path matches, and optionally unless its token's user, session, app-container flag and integrity
 * level match. ServiceControl opens, installs, starts, stops and deletes the service. Before each
 * action it calls Validate, which requires the service's configuration and security descriptor to
 * match the expected values. StopAndWait links the two: it holds a ProcessIdentity for the
 * service's pid so it can also wait for that process to exit.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace LanviTia.WindowsService {
/// <summary>
/// Holds an open handle to a checked process together with its identity details; disposing the
/// instance closes the handle.
/// </summary>
internal sealed class ProcessIdentity : IDisposable {
 internal readonly KernelHandle Handle;
 internal readonly int Pid;
 internal readonly long Created;
 internal readonly string Sid, Image;
 internal readonly uint Session;
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern KernelHandle OpenProcess(uint access, bool inherit, int id);
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool QueryFullProcessImageNameW(KernelHandle process, uint flags, StringBuilder name, ref int size);
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern bool GetProcessTimes(KernelHandle process, out long creation, out long exit, out long kernel, out long user);
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern uint WaitForSingleObject(KernelHandle handle, uint timeout);
 [DllImport("advapi32.dll", SetLastError=true)]
 static extern bool OpenProcessToken(KernelHandle process, uint access, out KernelHandle token);
 [DllImport("advapi32.dll", SetLastError=true)]
 static extern bool GetTokenInformation(KernelHandle token, int kind, IntPtr data, uint size, out uint needed);
 [DllImport("kernel32.dll")]
 static extern IntPtr GetCurrentProcess();
 [DllImport("advapi32.dll", SetLastError=true)]
 static extern bool SetKernelObjectSecurity(IntPtr handle, uint information, IntPtr descriptor);
 /// <summary>
 /// Grants SYSTEM and Administrators full access, and grants Built-in Users only SYNCHRONIZE plus
 /// limited query. That is exactly the 0x00100000|0x1000 pair that the constructor requests from
 /// OpenProcess.
 /// </summary>
 internal const string QueryableByUsers="D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00101000;;;BU)";
 /// <summary>
 /// Only a process running as SYSTEM may call this; it throws otherwise. It replaces the DACL of
 /// the current process (security information 4) so that ordinary users can open it for the checks
 /// in the constructor.
 /// </summary>
 internal static void AllowQueryOfOwnService(){
  if(!WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException();
  using(SecurityDescriptor sd=new SecurityDescriptor(QueryableByUsers)){
   if(!SetKernelObjectSecurity(GetCurrentProcess(),4,sd.Pointer)) throw new Win32Exception();
  }
 }
 /// <summary>
 /// Uses two calls: the first only reports the buffer size, and the second fills the buffer. The
 /// result begins with a SID pointer, which is read from the start of the buffer. Sizes outside 8
 /// bytes to 64 KB are rejected before any allocation.
 /// </summary>
 static string TokenSid(KernelHandle token,int kind){
  uint size; GetTokenInformation(token,kind,IntPtr.Zero,0,out size);
  if(size<8 || size>(1<<16)) throw new Win32Exception();
  IntPtr data=Marshal.AllocHGlobal((int)size);
  try {
   if(!GetTokenInformation(token,kind,data,size,out size)) throw new Win32Exception();
   return new SecurityIdentifier(Marshal.ReadIntPtr(data)).Value;
  } finally { Marshal.FreeHGlobal(data); }
 }
 /// <summary>
 /// Reads a 4-byte token value and treats any other returned size as an error.
 /// </summary>
 static uint TokenValue(KernelHandle token,int kind){
  uint size; IntPtr data=Marshal.AllocHGlobal(4);
  try {
   if(!GetTokenInformation(token,kind,data,4,out size) || size!=4) throw new Win32Exception();
   return unchecked((uint)Marshal.ReadInt32(data));
  } finally { Marshal.FreeHGlobal(data); }
 }
 /// <summary>
 /// Every failed check throws, and the handle is disposed before the exception leaves. When
 /// inspectToken is false, Sid stays "" and Session stays 0.
 /// </summary>
 internal ProcessIdentity(int pid, string expectedImage, bool system, uint? expectedSession, bool inspectToken = true){
  if(pid<=0) throw new InvalidDataException();
  Handle=OpenProcess(0x00100000|0x1000,false,pid);
  if(Handle.IsInvalid){ Handle.Dispose(); throw new Win32Exception(); }
  try {
   Pid=pid; var name=new StringBuilder(32768); int size=name.Capacity;
   if(!QueryFullProcessImageNameW(Handle,0,name,ref size)) throw new Win32Exception();
   Image=Path.GetFullPath(name.ToString());
   if(!string.Equals(Image,Path.GetFullPath(expectedImage),StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException();
   long exit,kernel,user; if(!GetProcessTimes(Handle,out Created,out exit,out kernel,out user)) throw new Win32Exception();
   Sid=""; Session=0;
   // Token classes: 1 is the user, 12 is the session id, 29 is the app-container flag and 25 is
   // the integrity label. A process is accepted as SYSTEM only when its SID is S-1-5-18 and it
   // runs in session 0. Non-SYSTEM processes must be outside session 0.
   if(inspectToken) { KernelHandle token; if(!OpenProcessToken(Handle,0x0008,out token)) throw new Win32Exception(); using(token){
    Sid=TokenSid(token,1); Session=TokenValue(token,12);
    if(system!=(Sid=="S-1-5-18") || (system && Session!=0) || (!system && Session==0) || (expectedSession.HasValue && Session!=expectedSession.Value)) throw new UnauthorizedAccessException();
    if(TokenValue(token,29)!=0) throw new UnauthorizedAccessException();
    // Example: for "S-1-16-8192" the last segment is 8192 (0x2000), so the check passes;
    // "S-1-16-4096" is below 0x2000 and is rejected.
    var integritySid=TokenSid(token,25); int integrity=integritySid.LastIndexOf('-');
    if(integrity<0 || !int.TryParse(integritySid.Substring(integrity+1),out int level) || level<0x2000) throw new UnauthorizedAccessException();
   } }
   // Runs last, after all the identity fields are read, and rejects a process that has already
   // exited.
   if(Exited) throw new InvalidOperationException();
  } catch { Handle.Dispose(); throw; }
 }
 /// <summary>
 /// A zero-timeout wait: result 0 means the process is signaled (exited), 258 means it is still
 /// running, and any other result throws.
 /// </summary>
 internal bool Exited { get { uint result=WaitForSingleObject(Handle,0); if(result==0) return true; if(result==258) return false; throw new Win32Exception(); } }
 /// <summary>
 /// A negative value is cast without checking, so -1 becomes the infinite timeout.
 /// </summary>
 internal bool Wait(int milliseconds){ uint result=WaitForSingleObject(Handle,unchecked((uint)milliseconds)); if(result==0) return true; if(result==258) return false; throw new Win32Exception(); }
 public void Dispose(){ Handle.Dispose(); }
}

/// <summary>
/// Closes service-manager and service handles with CloseServiceHandle; 0 and -1 count as invalid.
/// </summary>
internal sealed class ServiceHandle : SafeHandleZeroOrMinusOneIsInvalid {
 [DllImport("advapi32.dll")]
 static extern bool CloseServiceHandle(IntPtr handle);
 public ServiceHandle():base(true){}
 protected override bool ReleaseHandle(){ return CloseServiceHandle(handle); }
}

internal sealed class ServiceControl : IDisposable {
 const string Display="LanviTia VPN";
 /// <summary>
 /// Query combines config query, status query and read-control rights, and Open always adds it so
 /// that Validate and Read can work.
 /// </summary>
 internal const uint Query=0x00020005, Start=0x0010, Stop=0x0020, Delete=0x00010000;
 /// <summary>
 /// Owner Administrators; SYSTEM and Administrators get full access, and Built-in Users get
 /// 0x00020015. SafeAcl accepts this, because 0x00020015 &amp; 0x730D0162 is 0.
 /// </summary>
 internal const string Access="O:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00020015;;;BU)";
 /// <summary>
 /// Mirrors the fixed head of the service configuration block; its string fields are pointers into
 /// the same buffer.
 /// </summary>
 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
 struct Config { internal uint Type,StartType,Error; internal IntPtr Binary,Group; internal uint Tag; internal IntPtr Dependencies,Account,Display; }
 [StructLayout(LayoutKind.Sequential)]
 internal struct Status { internal uint Type,State,Accepted,Error,Specific,Checkpoint,WaitHint,Pid,Flags; }
 internal readonly ServiceHandle Handle;
 [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern ServiceHandle OpenSCManagerW(string machine, string database, uint access);
 [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern ServiceHandle OpenServiceW(ServiceHandle manager, string name, uint access);
 [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern ServiceHandle CreateServiceW(ServiceHandle manager, string name, string display, uint access, uint type, uint start, uint error, string binary, string group, IntPtr tag, string dependencies, string account, string password);
 [DllImport("advapi32.dll", SetLastError=true)]
 static extern bool QueryServiceConfigW(ServiceHandle service, IntPtr config, uint length, out uint needed);
 [DllImport("advapi32.dll", SetLastError=true)]
 static extern bool QueryServiceStatusEx(ServiceHandle service, int kind, out Status status, uint length, out uint needed);
 [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool StartServiceW(ServiceHandle service, uint count, IntPtr args);
 [DllImport("advapi32.dll", SetLastError=true)]
 static extern bool ControlService(ServiceHandle service, uint control, out Status status);
 [DllImport("advapi32.dll", SetLastError=true)]
 static extern bool DeleteService(ServiceHandle service);
 [DllImport("advapi32.dll", SetLastError=true)]
 static extern bool SetServiceObjectSecurity(ServiceHandle service, uint info, IntPtr descriptor);
 [DllImport("advapi32.dll", SetLastError=true)]
 static extern bool QueryServiceObjectSecurity(ServiceHandle service, uint info, byte[] descriptor, uint length, out uint needed);
 ServiceControl(ServiceHandle handle){Handle=handle;}
 /// <summary>
 /// The service binary path in quotes. Validate compares the configured binary with this exact
 /// string.
 /// </summary>
 internal static string Command { get { return "\""+InstalledPaths.Service+"\""; } }
 /// <summary>
 /// Connects to the local service manager and opens the service. When the service does not exist
 /// (error 1060) and missingAllowed is set, it returns null. A handle that fails Validate is
 /// disposed before the exception propagates.
 /// </summary>
 internal static ServiceControl Open(uint access, bool missingAllowed=false){
  using(ServiceHandle manager=OpenSCManagerW(null,null,1)) {
   if(manager.IsInvalid) throw new Win32Exception();
   ServiceHandle h=OpenServiceW(manager,ServiceProtocol.Name,Query|access);
   if(h.IsInvalid){ int error=Marshal.GetLastWin32Error(); h.Dispose(); if(error==1060 && missingAllowed) return null; throw new Win32Exception(error); }
   var result=new ServiceControl(h);
   try { result.Validate(); return result; } catch { result.Dispose(); throw; }
  }
 }
 /// <summary>
 /// Returns false when the service already exists. Otherwise it creates the service as an
 /// auto-start process of type 0x10 running under LocalSystem, then applies Access as owner plus
 /// DACL (information 5). If applying Access or the following Validate fails, the new service is
 /// deleted.
 /// </summary>
 internal static bool Install(){
  using(ServiceControl existing=Open(0,true)) { if(existing!=null) return false; }
  using(ServiceHandle manager=OpenSCManagerW(null,null,3)) {
   if(manager.IsInvalid) throw new Win32Exception();
   ServiceHandle h=CreateServiceW(manager,ServiceProtocol.Name,Display,0xF01FF,Start,2,1,Command,null,IntPtr.Zero,null,"LocalSystem",null);
   if(h.IsInvalid){ h.Dispose(); throw new Win32Exception(); }
   using(var control=new ServiceControl(h)) {
    try {
      using(SecurityDescriptor sd=new SecurityDescriptor(Access)) if(!SetServiceObjectSecurity(h,0x00000005,sd.Pointer)) throw new Win32Exception();
      control.Validate();
    } catch { DeleteService(h); throw; }
   }
   return true;
  }
 }
 /// <summary>
 /// The owner must be SYSTEM or Administrators, and a missing DACL fails. Every ACE must be a
 /// non-callback CommonAce. An allow ACE for any other SID fails if it carries any bit of the mask.
 /// </summary>
 internal static bool SafeAcl(RawSecurityDescriptor sd) {
  if(sd.Owner==null || (sd.Owner.Value!="S-1-5-18" && sd.Owner.Value!="S-1-5-32-544") || sd.DiscretionaryAcl==null) return false;
  foreach(GenericAce item in sd.DiscretionaryAcl) {
   QualifiedAce q=item as QualifiedAce; if(q==null) return false; CommonAce common=item as CommonAce; if(common==null || common.IsCallback) return false;
   const int dangerous=0x730D0162; if(common.AceQualifier==AceQualifier.AccessAllowed && common.SecurityIdentifier.Value!="S-1-5-18" && common.SecurityIdentifier.Value!="S-1-5-32-544" && (common.AccessMask&dangerous)!=0) return false;
  }
  return true;
 }
 /// <summary>
 /// The configuration must be type 0x10, auto-start, this Command and LocalSystem. The security
 /// descriptor must be 20 bytes to 64 KB and must pass SafeAcl; any mismatch throws.
 /// </summary>
 internal void Validate(){
  uint size; QueryServiceConfigW(Handle,IntPtr.Zero,0,out size);
  if(size<Marshal.SizeOf(typeof(Config)) || size>(1<<16)) throw new InvalidDataException();
  IntPtr p=Marshal.AllocHGlobal((int)size);
  try { if(!QueryServiceConfigW(Handle,p,size,out size)) throw new Win32Exception();
   var cfg=(Config)Marshal.PtrToStructure(p,typeof(Config));
   if(cfg.Type!=0x10 || cfg.StartType!=2 || !string.Equals(Marshal.PtrToStringUni(cfg.Binary),Command,StringComparison.OrdinalIgnoreCase) || Marshal.PtrToStringUni(cfg.Account)!="LocalSystem") throw new UnauthorizedAccessException();
  } finally{Marshal.FreeHGlobal(p);}
  QueryServiceObjectSecurity(Handle,0x00000005,null,0,out size); if(size<20|| size>(1<<16)) throw new InvalidDataException(); byte[] bytes=new byte[size];
  if(!QueryServiceObjectSecurity(Handle,0x00000005,bytes,(uint)bytes.Length,out size) || !SafeAcl(new RawSecurityDescriptor(bytes,0))) throw new UnauthorizedAccessException();
 }
 /// <summary>
 /// Reads the extended status (level 0) and rejects any service type other than 0x10.
 /// </summary>
 internal Status Read(){ Status s; uint needed; if(!QueryServiceStatusEx(Handle,0,out s,(uint)Marshal.SizeOf(typeof(Status)),out needed) || s.Type!=0x10) throw new Win32Exception(); return s; }
 /// <summary>
 /// Starts the service if it is stopped (state 1); error 0x420 (already running) is tolerated. It
 /// then polls every 50 ms for up to 20 s. It returns the pid once the state is running (4), and
 /// throws on any state other than start-pending (2) or running, or on cancellation.
 /// </summary>
 internal int EnsureRunning(CancellationToken ct){
  Validate(); if(Read().State==1 && !StartServiceW(Handle,0,IntPtr.Zero) && Marshal.GetLastWin32Error()!=0x420) throw new Win32Exception();
  Stopwatch sw=Stopwatch.StartNew();
  while(sw.ElapsedMilliseconds<20000){
   ct.ThrowIfCancellationRequested(); Status s=Read();
   if(s.State==4 && s.Pid>0 && s.Pid<=int.MaxValue) return (int)s.Pid;
   if(s.State!=2 && s.State!=4) throw new InvalidOperationException();
   if(ct.WaitHandle.WaitOne(50)) ct.ThrowIfCancellationRequested();
  }
  throw new System.TimeoutException();
 }
 /// <summary>
 /// Returns 11 when the service was already stopped and 10 once it has stopped. The process is
 /// opened before the stop request, without token checks, so that after the service manager reports
 /// stopped the loop still waits for that process to exit. A stop-pending state (3) skips sending
 /// another stop.
 /// </summary>
 internal int StopAndWait(){
  Validate(); Status s=Read(); if(s.State==1) return 11;
  ProcessIdentity process=null;
  try {
   if(s.Pid>0 && s.Pid<=int.MaxValue) process=new ProcessIdentity((int)s.Pid,InstalledPaths.Service,true,null,false);
   if(s.State!=3 && !ControlService(Handle,1,out s)) throw new Win32Exception();
   Stopwatch sw=Stopwatch.StartNew();
   while(sw.ElapsedMilliseconds<250000){ if(Read().State==1 && (process==null || process.Exited)) return 10; Thread.Sleep(50); }
   throw new System.TimeoutException();
  } finally { if(process!=null) process.Dispose(); }
 }
 /// <summary>
 /// Deletion is allowed only while the service is stopped; a failed delete throws
 /// InvalidOperationException as well.
 /// </summary>
 internal void Remove(){
  Validate(); if(Read().State!=1 || !DeleteService(Handle)) throw new InvalidOperationException();
 }
 public void Dispose(){Handle.Dispose();}
}
}
