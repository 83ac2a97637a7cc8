/*
 * Installs, checks and drives the service on one side, and frames the text lines that processes
 * exchange over a stream on the other. ServiceControl works through the service control manager:
 * it creates the service and checks its configuration and security descriptor, and it checks them
 * again before starting, stopping or removing it. ProcessIdentity keeps an open handle to one
 * process and checks its image path and creation time, and optionally its token account, session,
 * app-container flag and integrity level. StopAndWait uses a ProcessIdentity on the service's
 * reported pid and waits until that process object itself has exited. ServiceProtocol defines
 * newline-ended printable-ASCII lines of at most 256 characters and the START and OK messages.
 * ServiceReply allows one send per instance, optionally followed by an exact acknowledgement read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using Process = System.Diagnostics.Process;

namespace LanviTia.WindowsService;

/// <summary>
/// Keeps a process handle with limited-query and synchronize rights, so later checks and waits
/// refer to that same process object even if its pid is reused; Dispose closes it.
/// </summary>
internal sealed class ProcessIdentity:IDisposable{
 internal readonly KernelHandle Handle;
 internal readonly int Pid;
 /// <summary>
 /// Creation time as a FILETIME count from GetProcessTimes; together with Pid it pins this
 /// particular process instance.
 /// </summary>
 internal readonly long Created;
 /// <summary>
 /// Sid stays "" and Session stays 0 when the constructor skips token inspection.
 /// </summary>
 internal readonly string Sid;
 internal readonly string Image;
 internal readonly uint Session;
 [DllImport("kernel32.dll",SetLastError=true)] private static extern KernelHandle OpenProcess(uint access,bool inherit,int id);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(KernelHandle process,uint flags,StringBuilder name,ref int size);
 [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetProcessTimes(KernelHandle process,out long creation,out long exit,out long kernel,out long user);
 [DllImport("kernel32.dll",SetLastError=true)] private static extern uint WaitForSingleObject(KernelHandle handle,uint timeout);
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool OpenProcessToken(KernelHandle process,uint access,out KernelHandle token);
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool GetTokenInformation(KernelHandle token,int kind,nint data,uint size,out uint needed);
 [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool SetKernelObjectSecurity(nint handle,uint information,nint descriptor);
 /// <summary>
 /// Requires the caller to run as LocalSystem. It then replaces this process's DACL (0x4 is DACL
 /// information) with a protected one: SYSTEM and administrators get full access, and built-in
 /// users get only synchronize plus limited query. These are the same 0x00101000 rights the
 /// constructor requests, so a non-admin client can open this process through ProcessIdentity.
 /// </summary>
 internal static void AllowQueryOfOwnService(){
  if(!WindowsIdentity.GetCurrent().IsSystem)throw new UnauthorizedAccessException();
  using SecurityDescriptor sd=new SecurityDescriptor("D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00101000;;;BU)");
  if(!SetKernelObjectSecurity(GetCurrentProcess(),0x00000004u,sd.Pointer))throw new Win32Exception();
 }
 /// <summary>
 /// The first call only probes the size, and sizes below 8 or above 64 KiB are rejected before
 /// allocating. TokenUser (1) and TokenIntegrityLevel (25) both begin with a pointer to a SID
 /// inside the same buffer, so that SID is converted to string form before the buffer is freed.
 /// </summary>
 private static string TokenSid(KernelHandle token,int kind){uint size;GetTokenInformation(token,kind,IntPtr.Zero,0,out size);if(size<8||size>65536)throw new Win32Exception();nint buffer=Marshal.AllocHGlobal((int)size);try{if(!GetTokenInformation(token,kind,buffer,size,out size))throw new Win32Exception();return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;}finally{Marshal.FreeHGlobal(buffer);}}
 /// <summary>
 /// Reads a 4-byte token field, such as the session id (12) or the app-container flag (29); any
 /// other reported size fails.
 /// </summary>
 private static uint TokenValue(KernelHandle token,int kind){uint size;nint buffer=Marshal.AllocHGlobal(4);try{if(!GetTokenInformation(token,kind,buffer,4,out size)||size!=4)throw new Win32Exception();return unchecked((uint)Marshal.ReadInt32(buffer));}finally{Marshal.FreeHGlobal(buffer);}}
 /// <summary>
 /// Fails unless pid names a live process whose full image path equals expectedImage, ignoring
 /// case. With inspectToken, system=true demands the LocalSystem SID in session 0, and system=false
 /// demands another account in a non-zero session. A given expectedSession must also match. The
 /// handle is disposed on any failure.
 /// </summary>
 internal ProcessIdentity(int pid,string expectedImage,bool system,uint? expectedSession,bool inspectToken=true){
  if(pid<=0)throw new InvalidDataException();Handle=OpenProcess(0x00101000,false,pid);if(Handle.IsInvalid){Handle.Dispose();throw new Win32Exception();}
  // 32768 characters covers the longest extended-length path; size goes in as the buffer capacity
  // and comes back as the length written.
  try{Pid=pid;StringBuilder name=new StringBuilder(32768);int size=name.Capacity;if(!QueryFullProcessImageNameW(Handle,0,name,ref size))throw new Win32Exception();
   Image=Path.GetFullPath(name.ToString());if(!string.Equals(Image,Path.GetFullPath(expectedImage),StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException();
   long exit,kernel,user;if(!GetProcessTimes(Handle,out Created,out exit,out kernel,out user))throw new Win32Exception();
   Sid="";Session=0;
   if(inspectToken){
    // For example, a LocalSystem token in session 1 fails with system=true, and any token in
    // session 0 fails with system=false.
    if(!OpenProcessToken(Handle,0x0008u,out KernelHandle token))throw new Win32Exception();using(token){Sid=TokenSid(token,1);Session=TokenValue(token,12);if(system!=(Sid=="S-1-5-18")||(system&&Session!=0)||(!system&&Session==0)||(expectedSession.HasValue&&Session!=expectedSession.Value))throw new UnauthorizedAccessException();
     // Token class 29 is the app-container flag, so any app-container process is refused.
     if(TokenValue(token,29)!=0)throw new UnauthorizedAccessException();
     // The integrity level is the last RID of the label SID. S-1-16-8192 parses to 0x2000 (medium)
     // and passes, while S-1-16-4096 (low) is refused.
     string integrity=TokenSid(token,25);int sep=integrity.LastIndexOf('-');int level;if(sep<0||!int.TryParse(integrity.Substring(sep+1),out level)||level<0x00002000)throw new UnauthorizedAccessException();}
   }
   // Checked last, so a process that exited while the other checks ran is rejected rather than
   // returned.
   if(Exited)throw new InvalidOperationException();
  }catch{Handle.Dispose();throw;}
 }
 /// <summary>
 /// A result of 0 means the process handle is signaled, i.e. it has exited, and 0x102 means the
 /// zero timeout elapsed; anything else, such as a failed wait, throws.
 /// </summary>
 internal bool Exited{get{uint r=WaitForSingleObject(Handle,0);if(r==0)return true;if(r==0x102)return false;throw new Win32Exception();}}
 /// <summary>
 /// Negative values wrap around, so -1 becomes 0xFFFFFFFF, the infinite wait. True means the
 /// process exited within the time.
 /// </summary>
 internal bool Wait(int milliseconds){uint r=WaitForSingleObject(Handle,unchecked((uint)milliseconds));if(r==0)return true;if(r==0x102)return false;throw new Win32Exception();}
 public void Dispose()=>Handle.Dispose();
}

/// <summary>
/// Owns an SCM or service handle; zero or -1 counts as invalid, and release goes through
/// CloseServiceHandle.
/// </summary>
internal sealed class ServiceHandle:SafeHandleZeroOrMinusOneIsInvalid{[DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(nint handle);public ServiceHandle():base(true){}protected override bool ReleaseHandle()=>CloseServiceHandle(handle);}

internal sealed class ServiceControl:IDisposable{
 /// <summary>
 /// Fixed part of QUERY_SERVICE_CONFIGW; the string fields are pointers into the same buffer, so
 /// they must be read before that buffer is freed.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct Config{internal uint Type,StartType,Error;internal nint Binary,Group;internal uint Tag;internal nint Dependencies,Account,Display;}
 /// <summary>
 /// Mirrors SERVICE_STATUS_PROCESS. State 1 is stopped, 2 start pending, 3 stop pending and 4
 /// running.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] internal struct Status{internal uint Type,State,Accepted,Error,Specific,Checkpoint,WaitHint,Pid,Flags;}
 internal readonly ServiceHandle Handle;
 /// <summary>
 /// Read-control plus query-config and query-status rights; Open always adds these so that Validate
 /// and Read can work.
 /// </summary>
 internal const uint Query=0x20005;
 /// <summary>
 /// Also passed and checked as the service type, where 0x10 is the own-process type.
 /// </summary>
 internal const uint Start=0x10;
 internal const uint Stop=0x20;
 internal const uint Delete=0x10000;
 /// <summary>
 /// Owner is administrators and the DACL is protected. Built-in users get 0x00020015, which is read
 /// control, query config, query status and start, but not stop or delete.
 /// </summary>
 internal const string Access="O:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00020015;;;BU)";
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern ServiceHandle OpenSCManagerW(string? machine,string? database,uint access);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern ServiceHandle OpenServiceW(ServiceHandle manager,string name,uint access);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern ServiceHandle CreateServiceW(ServiceHandle manager,string name,string display,uint access,uint type,uint start,uint error,string binary,string? group,nint tag,string? dependencies,string account,string? password);
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool QueryServiceConfigW(ServiceHandle service,nint config,uint length,out uint needed);
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool QueryServiceStatusEx(ServiceHandle service,int kind,out Status status,uint length,out uint needed);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool StartServiceW(ServiceHandle service,uint count,nint args);
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool ControlService(ServiceHandle service,uint control,out Status status);
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool DeleteService(ServiceHandle service);
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool SetServiceObjectSecurity(ServiceHandle service,uint info,nint descriptor);
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool QueryServiceObjectSecurity(ServiceHandle service,uint info,byte[]? descriptor,uint length,out uint needed);
 private ServiceControl(ServiceHandle handle){Handle=handle;}
 internal static string Command=>'"'+InstalledPaths.Service+'"';
 /// <summary>
 /// Returns null when the service does not exist (0x424) and missingAllowed is set, despite the
 /// non-null return type. Otherwise any open or Validate failure throws and disposes the handle.
 /// </summary>
 internal static ServiceControl Open(uint access,bool missingAllowed=false){using(ServiceHandle scm=OpenSCManagerW(null,null,0x0001)){if(scm.IsInvalid)throw new Win32Exception();ServiceHandle service=OpenServiceW(scm,ServiceProtocol.Name,Query|access);if(service.IsInvalid){int error=Marshal.GetLastWin32Error();service.Dispose();if(error==0x424&&missingAllowed)return null!;throw new Win32Exception(error);}ServiceControl result=new ServiceControl(service);try{result.Validate();return result;}catch{result.Dispose();throw;}}}
 internal static bool Install(){
  // An existing service that passes Validate makes this return false without changes; one that
  // fails Validate throws.
  using(ServiceControl existing=Open(0,true))if(existing!=null)return false;
  using(ServiceHandle scm=OpenSCManagerW(null,null,0x0003)){
   if(scm.IsInvalid)throw new Win32Exception();
   // Full access (0xF01FF), auto start (2), normal error control (1), the quoted binary path,
   // running as LocalSystem.
   ServiceHandle service=CreateServiceW(scm,ServiceProtocol.Name,"LanviTia VPN",0xF01FF,Start,0x00000002,1,Command,null,IntPtr.Zero,null,"LocalSystem",null);
   if(service.IsInvalid){service.Dispose();throw new Win32Exception();}
   using(ServiceControl created=new ServiceControl(service)){
    // Owner and DACL (0x5) are replaced with Access before validating. On any failure the new
    // service is marked for deletion, so no half-configured service is left behind.
    try{using(SecurityDescriptor sd=new SecurityDescriptor(Access))if(!SetServiceObjectSecurity(service,0x00000005,sd.Pointer))throw new Win32Exception();created.Validate();}
    catch{DeleteService(service);throw;}
   }
   return true;
  }
 }
 /// <summary>
 /// Accepts only descriptors owned by SYSTEM or administrators whose DACL holds only common,
 /// non-callback ACEs. Allow ACEs for any other SID may carry no bit of 0x730D0162. Example: the
 /// users grant 0x00020015 AND 0x730D0162 is 0, so Access passes. Deny ACEs are not limited.
 /// </summary>
 internal static bool SafeAcl(RawSecurityDescriptor sd){
  // A null DACL would grant everyone full access, so it is refused.
  if(sd.Owner==null||(sd.Owner.Value!="S-1-5-18"&&sd.Owner.Value!="S-1-5-32-544")||sd.DiscretionaryAcl==null)return false;
  AceEnumerator e=sd.DiscretionaryAcl.GetEnumerator();
  while(e.MoveNext()){
   GenericAce ace=e.Current;
   if(ace as QualifiedAce==null)return false;
   if(ace is not CommonAce common||common.IsCallback)return false;
   if(common.AceQualifier==AceQualifier.AccessAllowed&&common.SecurityIdentifier.Value!="S-1-5-18"&&common.SecurityIdentifier.Value!="S-1-5-32-544"&&(common.AccessMask&0x730D0162)!=0)return false;
  }
  return true;
 }
 internal void Validate(){
  // Probe call: the required size must cover the fixed struct and stay within 64 KiB.
  QueryServiceConfigW(Handle,IntPtr.Zero,0,out uint needed);if(needed<Marshal.SizeOf<Config>()||needed>65536)throw new InvalidDataException();
  // The binary path must equal the quoted Command, ignoring case, so a path with added arguments
  // fails.
  nint buffer=Marshal.AllocHGlobal((int)needed);try{if(!QueryServiceConfigW(Handle,buffer,needed,out needed))throw new Win32Exception();var config=Marshal.PtrToStructure<Config>(buffer);if(config.Type!=Start||config.StartType!=2||!string.Equals(Marshal.PtrToStringUni(config.Binary),Command,StringComparison.OrdinalIgnoreCase)||Marshal.PtrToStringUni(config.Account)!="LocalSystem")throw new UnauthorizedAccessException();}
  finally{Marshal.FreeHGlobal(buffer);}
  // 20 bytes is the size of a self-relative descriptor header; the owner and DACL read here are
  // then judged by SafeAcl.
  QueryServiceObjectSecurity(Handle,0x5,null,0,out needed);if(needed<20||needed>65536)throw new InvalidDataException();byte[] descriptor=new byte[needed];if(!QueryServiceObjectSecurity(Handle,0x5,descriptor,(uint)descriptor.Length,out needed)||!SafeAcl(new RawSecurityDescriptor(descriptor,0)))throw new UnauthorizedAccessException();
 }
 /// <summary>
 /// Info level 0 requests the process-info form. A status whose type is not own-process throws as
 /// well.
 /// </summary>
 internal Status Read(){if(!QueryServiceStatusEx(Handle,0,out Status status,(uint)Marshal.SizeOf<Status>(),out _)||status.Type!=Start)throw new Win32Exception();return status;}
 /// <summary>
 /// Starts the service only if it is stopped, and tolerates 0x420 (already running) from a
 /// concurrent start. It then polls every 50 ms for up to 20 s and returns the pid once the service
 /// runs with a pid in int range. Start pending, or running without a pid, keeps it waiting; any
 /// other state throws. Cancellation ends the wait promptly.
 /// </summary>
 internal int EnsureRunning(CancellationToken ct){Validate();if(Read().State==1&&!StartServiceW(Handle,0,IntPtr.Zero)&&Marshal.GetLastWin32Error()!=0x420)throw new Win32Exception();var sw=Stopwatch.StartNew();while(sw.ElapsedMilliseconds<20000){ct.ThrowIfCancellationRequested();var s=Read();if(s.State==4&&s.Pid>0&&s.Pid<=int.MaxValue)return unchecked((int)s.Pid);if(s.State!=2&&s.State!=4)throw new InvalidOperationException();if(ct.WaitHandle.WaitOne(50))ct.ThrowIfCancellationRequested();}throw new TimeoutException();}
 /// <summary>
 /// Returns 11 if the service is already stopped and 10 after a stop completes. The reported pid is
 /// pinned first, without token checks, so success also needs that exact process to have exited. An
 /// image mismatch throws before any stop is sent. No stop control is sent while already stop
 /// pending, and polling lasts up to 250 s.
 /// </summary>
 internal int StopAndWait(){Validate();var status=Read();if(status.State==1)return 11;ProcessIdentity observed=null!;try{if(status.Pid>0&&status.Pid<=int.MaxValue)observed=new ProcessIdentity(unchecked((int)status.Pid),InstalledPaths.Service,true,null,false);if(status.State!=3&&!ControlService(Handle,0x1,out status))throw new Win32Exception();var sw=Stopwatch.StartNew();while(sw.ElapsedMilliseconds<250000){var s=Read();if(s.State==1&&(observed==null||observed.Exited))return 10;Thread.Sleep(50);}throw new TimeoutException();}
 finally{observed?.Dispose();}
 }
 /// <summary>
 /// Deletion is refused unless the service is stopped; DeleteService also needs the handle to have
 /// been opened with Delete.
 /// </summary>
 internal void Remove(){Validate();if(Read().State!=1||!DeleteService(Handle))throw new InvalidOperationException();}
 public void Dispose()=>Handle.Dispose();
}

internal static class ServiceProtocol
{
    internal const string Name="LanviTiaTunnelService";
    internal const string Pipe="LanviTia.Service.Control.v1";
    internal const string Prefix="LanviTia-Service-";
    internal const int Version=1;
    /// <summary>
    /// Maximum line length in characters, not counting the newline, for both reading and sending.
    /// </summary>
    internal const int Limit=256;
    /// <summary>
    /// Pid and creation time parsed from an OK line.
    /// </summary>
    internal sealed class LaunchIdentity{internal int Pid;internal long Created;}
    /// <summary>
    /// Exactly 32 lowercase hex digits; \z, unlike $, also rejects a trailing newline.
    /// </summary>
    internal static bool Id(string? value)=>value!=null&&Regex.IsMatch(value,"\\A[0-9a-f]{32}\\z");
    internal static bool DataPipe(string? value)=>value!=null&&value.StartsWith(Prefix,StringComparison.Ordinal)&&Id(value.Substring(Prefix.Length));
    /// <summary>
    /// Maps "LANVITIA/1 START &lt;id&gt;" to the data pipe name Prefix+&lt;id&gt;. Start is its
    /// inverse, so Start(ParseStart(l)) gives back l.
    /// </summary>
    internal static string ParseStart(string? line)
    {
        if(line==null||!line.StartsWith("LANVITIA/1 START ",StringComparison.Ordinal)||!Id(line.Substring("LANVITIA/1 START ".Length)))throw new InvalidDataException();
        return Prefix+line.Substring("LANVITIA/1 START ".Length);
    }
    internal static string Start(string name)
    {
        if(!DataPipe(name))throw new InvalidDataException();
        return "LANVITIA/1 START "+name.Substring(Prefix.Length);
    }
    internal static LaunchIdentity ParseLaunch(string? line)
    {
        if(line==null||!line.StartsWith("LANVITIA/1 OK ",StringComparison.Ordinal))throw new InvalidDataException();
        // Splits on single spaces, so a doubled or trailing space yields an extra part and fails
        // the count.
        string[] parts=line.Substring("LANVITIA/1 OK ".Length).Split(' ');
        // Comparing against the rebuilt line rejects forms that still parse. For example "LANVITIA/1
        // OK 0042 7" parses pid 42 but rebuilds as "LANVITIA/1 OK 42 7", so it fails.
        if(parts.Length!=2||!int.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out int pid)||pid<=0||!long.TryParse(parts[1],NumberStyles.None,CultureInfo.InvariantCulture,out long created)||created<=0||line!="LANVITIA/1 OK "+pid.ToString(CultureInfo.InvariantCulture)+" "+created.ToString(CultureInfo.InvariantCulture))throw new InvalidDataException();
        return new LaunchIdentity{Pid=pid,Created=created};
    }
    /// <summary>
    /// Only these four codes are recognized; any other string, including null, gives false.
    /// </summary>
    internal static bool KnownError(string? code)=>code=="service_busy"||code=="service_unavailable"||code=="service_identity_error"||code=="service_update_pending";
    /// <summary>
    /// Reads one byte at a time, so nothing past the newline is consumed and the next line stays in
    /// the stream. Only bytes 32 to 126 are kept. A carriage return, another control byte or a
    /// 257th byte before the newline throws, as do an empty line and end of stream.
    /// </summary>
    internal static async Task<string> ReadAsync(Stream stream,CancellationToken ct)
    {
        byte[] data=new byte[Limit];byte[] one=new byte[1];int count=0;
        // Both buffers are wiped in finally on every exit, including failures.
        using(new PipeIoCancellation(stream,ct)){try{
            while(true)
            {if(await stream.ReadAsync(one,0,1,ct).ConfigureAwait(false)==0)throw new EndOfStreamException();if(one[0]=='\n')break;if(one[0]<32||one[0]>126||count>=Limit)throw new InvalidDataException();data[count++]=one[0];}
            if(count==0)throw new InvalidDataException();return Encoding.ASCII.GetString(data,0,count);
        }finally{Array.Clear(data,0,data.Length);Array.Clear(one,0,1);}}
    }
    /// <summary>
    /// Accepts 1 to 256 printable ASCII characters, the same range ReadAsync accepts, and sends
    /// them with one trailing newline. It flushes so the peer can read the line at once, and wipes
    /// the encoded copy afterwards.
    /// </summary>
    internal static async Task SendAsync(Stream stream,string line,CancellationToken ct)
    {
        if(line==null||line.Length==0||line.Length>Limit)throw new InvalidDataException();
        foreach(char c in line)if(c<32||c>126)throw new InvalidDataException();
        byte[] data=Encoding.ASCII.GetBytes(line+"\n");
        using(new PipeIoCancellation(stream,ct)){try{await stream.WriteAsync(data,0,data.Length,ct).ConfigureAwait(false);await stream.FlushAsync(ct).ConfigureAwait(false);}finally{Array.Clear(data,0,data.Length);}}
    }
}

/// <summary>
/// Serves exactly one reply per stream wrapper.
/// </summary>
internal sealed class ServiceReply
{
    internal bool Attempted{get;private set;}
    private readonly Stream stream;
    internal ServiceReply(Stream stream){this.stream=stream;}
    /// <summary>
    /// Only the exact line "LANVITIA/1 ACK" confirms.
    /// </summary>
    internal async Task SendAndConfirmAsync(string value,CancellationToken ct){await SendAsync(value,ct).ConfigureAwait(false);if(await ServiceProtocol.ReadAsync(stream,ct).ConfigureAwait(false)!="LANVITIA/1 ACK")throw new InvalidDataException();}
    /// <summary>
    /// Attempted flips before the stream is touched, so a second call throws even if the first send
    /// failed.
    /// </summary>
    internal Task SendAsync(string value,CancellationToken ct){if(Attempted)throw new InvalidOperationException();Attempted=true;return ServiceProtocol.SendAsync(stream,value,ct);}
}
