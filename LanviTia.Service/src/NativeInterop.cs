using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

// One source for the native pieces that the service and the desktop both need: the desktop project
// compiles this file as well, so it stays C# 7.3 without nullable annotations.
#if NETCOREAPP
#nullable disable
#endif
namespace LanviTia.WindowsService {
internal sealed class KernelHandle : SafeHandleZeroOrMinusOneIsInvalid {
 [DllImport("kernel32.dll", SetLastError=true)] static extern bool CloseHandle(IntPtr handle);
 public KernelHandle():base(true){}
 internal KernelHandle(IntPtr existing):base(true){ SetHandle(existing); }
 protected override bool ReleaseHandle(){ return CloseHandle(handle); }
}

internal sealed class SecurityDescriptor : IDisposable {
 [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string sddl, uint revision, out IntPtr descriptor, IntPtr size);
 [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);
 internal IntPtr Pointer { get; private set; }
 internal SecurityDescriptor(string sddl){
  IntPtr descriptor;
  if(!ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl,1,out descriptor,IntPtr.Zero)) throw new Win32Exception();
  Pointer=descriptor;
 }
 public void Dispose(){ if(Pointer!=IntPtr.Zero){ LocalFree(Pointer); Pointer=IntPtr.Zero; } }
}

[StructLayout(LayoutKind.Sequential)]
internal struct SecurityAttributes {
 internal int Length;
 internal IntPtr Descriptor;
 internal int Inherit;
 /// <summary>
 /// The descriptor must outlive every use of the struct; handles made with it are not inheritable.
 /// </summary>
 internal static SecurityAttributes From(SecurityDescriptor sd){
  return new SecurityAttributes { Length=Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor=sd.Pointer, Inherit=0 };
 }
}

internal static class NativePipe {
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern SafePipeHandle CreateNamedPipeW(string name, uint openMode, uint pipeMode, uint instances, uint outSize, uint inSize, uint timeout, ref SecurityAttributes sa);
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern SafePipeHandle CreateFileW(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);
 [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
 [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint session);
 internal static NamedPipeServerStream CreateServer(string name, string sddl){
  using(SecurityDescriptor sd=new SecurityDescriptor(sddl)){
   SecurityAttributes sa=SecurityAttributes.From(sd);
   // Duplex (3) | FILE_FLAG_FIRST_PIPE_INSTANCE (0x00080000) | overlapped (0x40000000); byte mode
   // with PIPE_REJECT_REMOTE_CLIENTS (8); one instance with 16 KiB buffers. An existing pipe of
   // that name, whoever made it, fails with access denied instead of being joined.
   SafePipeHandle h=CreateNamedPipeW(@"\\.\pipe\"+name,0x00000003|0x00080000|0x40000000,0x00000008,1,16384,16384,0,ref sa);
   if(h.IsInvalid){ int error=Marshal.GetLastWin32Error(); h.Dispose(); throw new Win32Exception(error); }
   try { return new NamedPipeServerStream(PipeDirection.InOut,true,false,h); } catch { h.Dispose(); throw; }
  }
 }
 internal static int ClientPid(NamedPipeServerStream pipe){
  uint pid; if(!GetNamedPipeClientProcessId(pipe.SafePipeHandle,out pid)) throw new Win32Exception();
  return unchecked((int)pid);
 }
 internal static uint ClientSession(NamedPipeServerStream pipe){
  uint session; if(!GetNamedPipeClientSessionId(pipe.SafePipeHandle,out session)) throw new Win32Exception();
  return session;
 }
 internal static async Task<NamedPipeClientStream> ConnectAsync(string name, CancellationToken ct){
  while(true){
   ct.ThrowIfCancellationRequested();
   // SECURITY_SQOS_PRESENT (0x00100000) with SECURITY_IDENTIFICATION (0x00010000): the pipe's
   // owner may identify this SYSTEM client but can never impersonate it. Overlapped (0x40000000).
   SafePipeHandle h=CreateFileW(@"\\.\pipe\"+name,0xC0000000,0,IntPtr.Zero,3,0x40000000|0x00100000|0x00010000,IntPtr.Zero);
   if(!h.IsInvalid){
    try { return new NamedPipeClientStream(PipeDirection.InOut,true,true,h); } catch { h.Dispose(); throw; }
   }
   int error=Marshal.GetLastWin32Error(); h.Dispose();
   // Only 2 (not created yet) and 231 (the one instance is busy) are retried, until ct cancels.
   if(error!=2 && error!=231) throw new Win32Exception(error);
   await Task.Delay(50,ct).ConfigureAwait(false);
  }
 }
 /// <summary>
 /// SYSTEM and that user get full access, nobody else any. No owner is named: the creating user
 /// may not set SYSTEM as owner (ERROR_INVALID_OWNER), so the token's default owner applies.
 /// </summary>
 internal static string UserPipeSecurity(string sid){
  return "D:P(A;;FA;;;SY)(A;;FA;;;"+new SecurityIdentifier(sid).Value+")";
 }
}

/// <summary>
/// The installed App folder and the checks of its tree, which the service and the desktop's
/// WindowsRuntimeFiles both make.
/// </summary>
internal static class InstalledPaths {
 /// <summary>
 /// CheckEntry fails on any allow rule for an untrusted SID that has any of these rights bits set.
 /// </summary>
 const long WriteAuthorityMask=0x500D0156;
 // BY_HANDLE_FILE_INFORMATION; each FILETIME is two DWORDs, so no 8-byte alignment applies.
 [StructLayout(LayoutKind.Sequential)]
 struct FileInformation { internal uint Attributes, CreatedLow, CreatedHigh, AccessedLow, AccessedHigh, WrittenLow, WrittenHigh, Volume, SizeHigh, SizeLow, NumberOfLinks, IndexHigh, IndexLow; }
 [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation info);
 internal static string App { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"LanviTia","App"); } }
 internal static string Desktop { get { return Path.Combine(App,"LanviTia.Desktop.exe"); } }
 internal static string Service { get { return Path.Combine(App,"LanviTia.Service.exe"); } }
 internal static void CheckTree(CancellationToken ct){
  string root=App;
  // The folders above App up to Program Files are checked themselves; the walk covers everything
  // below App, iteratively and at most 4096 entries.
  CheckEntry(new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)));
  CheckEntry(new DirectoryInfo(Path.GetDirectoryName(root)));
  CheckEntry(new DirectoryInfo(root));
  var pending=new Stack<DirectoryInfo>(); pending.Push(new DirectoryInfo(root));
  int seen=0;
  while(pending.Count>0) foreach(FileSystemInfo entry in pending.Pop().EnumerateFileSystemInfos()){
   ct.ThrowIfCancellationRequested();
   if(++seen>4096) throw new InvalidDataException();
   CheckEntry(entry);
   DirectoryInfo directory=entry as DirectoryInfo;
   if(directory!=null) pending.Push(directory);
   else if(entry is FileInfo) CheckNoHardlinks(entry.FullName);
   else throw new InvalidDataException();
  }
 }
 internal static void CheckEntry(FileSystemInfo entry){
  // Refresh reads existence and attributes from disk now, not from the enumeration.
  entry.Refresh();
  if(!entry.Exists || (entry.Attributes&FileAttributes.ReparsePoint)!=0) throw new UnauthorizedAccessException();
  DirectoryInfo directory=entry as DirectoryInfo;
  FileSystemSecurity security=directory!=null
   ? (FileSystemSecurity)directory.GetAccessControl(AccessControlSections.Owner|AccessControlSections.Access)
   : ((FileInfo)entry).GetAccessControl(AccessControlSections.Owner|AccessControlSections.Access);
  SecurityIdentifier owner=security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
  if(owner==null || !TrustedWriter(owner.Value)) throw new UnauthorizedAccessException();
  // Inherited rules count; inherit-only rules do not apply to the entry itself and deny rules
  // never widen access.
  foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))
   if(rule.AccessControlType==AccessControlType.Allow && (rule.PropagationFlags&PropagationFlags.InheritOnly)==0
    && !TrustedWriter(rule.IdentityReference.Value) && ((long)rule.FileSystemRights&WriteAuthorityMask)!=0) throw new UnauthorizedAccessException();
 }
 /// <summary>
 /// SYSTEM, Administrators and TrustedInstaller (which owns Program Files itself), by SID, since
 /// names differ between languages.
 /// </summary>
 static bool TrustedWriter(string sid){
  return sid=="S-1-5-18" || sid=="S-1-5-32-544" || sid=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
 }
 internal static void CheckNoHardlinks(string path){
  // More than one link means the same data is reachable by another path; 0x400 is a reparse point.
  using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){
   FileInformation info;
   if(!GetFileInformationByHandle(stream.SafeFileHandle,out info) || info.NumberOfLinks!=1 || (info.Attributes&0x400)!=0) throw new UnauthorizedAccessException();
  }
 }
}

internal sealed class StopSignal : WaitHandle {
 internal readonly string Id;
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern SafeWaitHandle CreateEventW(ref SecurityAttributes sa, bool manualReset, bool initialState, string name);
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern SafeWaitHandle OpenEventW(uint access, bool inherit, string name);
 [DllImport("kernel32.dll", SetLastError=true)] static extern bool SetEvent(SafeWaitHandle handle);
 StopSignal(string id, SafeWaitHandle handle){ Id=id; SafeWaitHandle=handle; }
 internal static StopSignal Create(){
  string id=Guid.NewGuid().ToString("N");
  // SDDL: owner and group SYSTEM, with a protected DACL giving full access only to SYSTEM, so
  // inherited entries cannot widen it.
  using(SecurityDescriptor sd=new SecurityDescriptor("O:SYG:SYD:P(A;;GA;;;SY)")){
   SecurityAttributes sa=SecurityAttributes.From(sd);
   // The name carries a fresh random id; error 183 (already exists) is rejected so an event
   // someone else created under that name is never adopted.
   SafeWaitHandle h=CreateEventW(ref sa,true,false,@"Global\LanviTia.Service.Stop."+id);
   int error=Marshal.GetLastWin32Error();
   if(h.IsInvalid || error==183){ h.Dispose(); throw new Win32Exception(); }
   return new StopSignal(id,h);
  }
 }
 internal static StopSignal Open(string id){
  // Only a SYSTEM process may open the event, and the id must pass ServiceProtocol.Id before it is
  // put into the object name.
  if(!ServiceProtocol.Id(id) || !WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException();
  // Asks only for 0x00100000 (SYNCHRONIZE).
  SafeWaitHandle h=OpenEventW(0x00100000,false,@"Global\LanviTia.Service.Stop."+id);
  if(h.IsInvalid){ h.Dispose(); throw new Win32Exception(); }
  return new StopSignal(id,h);
 }
 internal void Signal(){ if(!SetEvent(SafeWaitHandle)) throw new Win32Exception(); }
}

internal sealed class PipeIoCancellation : IDisposable {
 readonly SafePipeHandle handle;
 readonly object gate=new object();
 Timer timer;
 CancellationTokenRegistration registration;
 bool disposed;
 [DllImport("kernel32.dll", SetLastError=true)] static extern bool CancelIoEx(SafePipeHandle handle, IntPtr overlapped);
 internal PipeIoCancellation(Stream stream, CancellationToken ct){
  PipeStream pipe=stream as PipeStream;
  if(pipe==null || !ct.CanBeCanceled) return;
  handle=pipe.SafePipeHandle;
  registration=ct.Register(Cancel);
 }
 void Cancel(){
  lock(gate){
   if(disposed) return;
   // Keeps cancelling every 25 ms until Dispose, because one CancelIoEx misses I/O issued after
   // it.
   timer=new Timer(CancelPending,null,0,25);
  }
 }
 void CancelPending(object unused){
  try { if(handle!=null && !handle.IsClosed && !handle.IsInvalid) CancelIoEx(handle,IntPtr.Zero); }
  catch(ObjectDisposedException){}
 }
 public void Dispose(){
  // Unregistering first stops a later token cancellation from starting a new timer.
  registration.Dispose();
  Timer current;
  lock(gate){
   if(disposed) return;
   disposed=true;
   current=timer;
   timer=null;
  }
  if(current!=null){
   // Dispose(WaitHandle) signals only after running callbacks finish, so CancelIoEx never runs
   // once the caller goes on to close the pipe.
   using(ManualResetEvent done=new ManualResetEvent(false)) if(current.Dispose(done)) done.WaitOne();
  }
 }
}
}
