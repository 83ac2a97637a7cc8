using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LanviTia.WindowsService {
/// <summary>
/// One broker: the installed desktop exe started as SYSTEM with --service-broker, inside a job
/// object that kills all its processes when closed, with its own StopSignal.
/// </summary>
internal sealed class BrokerJob : IDisposable {
 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
 struct StartupInfo { internal int Size; internal IntPtr Reserved, Desktop, Title; internal int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags; internal short ShowWindow, Reserved2Size; internal IntPtr Reserved2, StdInput, StdOutput, StdError; }
 [StructLayout(LayoutKind.Sequential)]
 struct ProcessInformation { internal IntPtr Process, Thread; internal int ProcessId, ThreadId; }
 [StructLayout(LayoutKind.Sequential)]
 struct BasicLimits { internal long ProcessTime, JobTime; internal uint Flags; internal UIntPtr MinimumWorkingSet, MaximumWorkingSet; internal uint ActiveProcessLimit; internal UIntPtr Affinity; internal uint PriorityClass, SchedulingClass; }
 [StructLayout(LayoutKind.Sequential)]
 struct ExtendedLimits { internal BasicLimits Basic; internal ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; internal UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }
 [StructLayout(LayoutKind.Sequential)]
 struct Accounting { internal long UserTime, KernelTime, PeriodUserTime, PeriodKernelTime; internal uint PageFaults, TotalProcesses, ActiveProcesses, TerminatedProcesses; }
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern KernelHandle CreateJobObjectW(IntPtr sa, string name);
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern bool SetInformationJobObject(KernelHandle job, int kind, ref ExtendedLimits info, int size);
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern bool QueryInformationJobObject(KernelHandle job, int kind, out Accounting info, int size, IntPtr returned);
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern bool AssignProcessToJobObject(KernelHandle job, KernelHandle process);
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern bool TerminateJobObject(KernelHandle job, uint exitCode);
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern bool TerminateProcess(KernelHandle process, uint exitCode);
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern uint ResumeThread(KernelHandle thread);
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool CreateProcessW(string application, StringBuilder commandLine, ref SecurityAttributes process, IntPtr thread, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation info);
 /// <summary>
 /// Jobs disposed while their processes were still winding down. Their handles stay open until
 /// the job is empty, so that WaitForQuarantine can see it.
 /// </summary>
 static readonly List<KernelHandle> quarantine=new List<KernelHandle>();
 readonly KernelHandle job;
 readonly ProcessIdentity broker, sender;
 readonly StopSignal stop;
 bool disposed;
 internal int Pid { get { return broker.Pid; } }
 internal long Created { get { return broker.Created; } }
 internal BrokerJob(ProcessIdentity sender, string dataPipe, CancellationToken ct){
  KernelHandle process=null, thread=null;
  try {
   ct.ThrowIfCancellationRequested();
   stop=StopSignal.Create();
   job=CreateJobObjectW(IntPtr.Zero,null);
   if(job.IsInvalid) throw new Win32Exception();
   // Kind 9 is the extended limit information; 0x2000 is JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE.
   var limits=new ExtendedLimits(); limits.Basic.Flags=0x2000;
   if(!SetInformationJobObject(job,9,ref limits,Marshal.SizeOf(typeof(ExtendedLimits)))) throw new Win32Exception();
   // The form WindowsTunnelBroker.TryRunAsync parses: mode, data pipe, sender pid, sender creation
   // time and the stop signal's id.
   var command=new StringBuilder("\""+InstalledPaths.Desktop+"\" --service-broker "+dataPipe+" "+
    sender.Pid.ToString(CultureInfo.InvariantCulture)+" "+sender.Created.ToString(CultureInfo.InvariantCulture)+" "+stop.Id);
   var startup=new StartupInfo(); startup.Size=Marshal.SizeOf(typeof(StartupInfo));
   ProcessInformation info;
   // The broker runs with this service's own SYSTEM token. Its process DACL gives Builtin Users
   // 0x00101000 (SYNCHRONIZE plus limited query), as AllowQueryOfOwnService does for the service,
   // so the desktop can check its image and creation time.
   using(SecurityDescriptor sd=new SecurityDescriptor(ProcessIdentity.QueryableByUsers)){
    SecurityAttributes sa=SecurityAttributes.From(sd);
    // CREATE_NO_WINDOW (0x08000000) | CREATE_SUSPENDED (4): it runs nothing before it is in the job.
    if(!CreateProcessW(InstalledPaths.Desktop,command,ref sa,IntPtr.Zero,false,0x08000000|0x00000004,IntPtr.Zero,InstalledPaths.App,ref startup,out info)) throw new Win32Exception();
   }
   process=new KernelHandle(info.Process); thread=new KernelHandle(info.Thread);
   if(!AssignProcessToJobObject(job,process)) throw new Win32Exception();
   broker=new ProcessIdentity(info.ProcessId,InstalledPaths.Desktop,true,0u,true);
   ct.ThrowIfCancellationRequested();
   if(ResumeThread(thread)==uint.MaxValue) throw new Win32Exception();
   this.sender=sender;
  } catch {
   // Nothing started here survives a failure: the suspended process is terminated and the job,
   // if it still holds it, goes to quarantine until it is empty.
   if(process!=null && !process.IsInvalid) TerminateProcess(process,1);
   if(broker!=null) broker.Dispose();
   if(job!=null){ if(job.IsInvalid) job.Dispose(); else Retire(job); }
   if(stop!=null) stop.Dispose();
   throw;
  } finally {
   if(process!=null) process.Dispose();
   if(thread!=null) thread.Dispose();
  }
 }
 static bool Empty(KernelHandle job){
  // Kind 1 is JobObjectBasicAccountingInformation.
  Accounting info;
  if(!QueryInformationJobObject(job,1,out info,Marshal.SizeOf(typeof(Accounting)),IntPtr.Zero)) throw new Win32Exception();
  return info.ActiveProcesses==0;
 }
 /// <summary>
 /// Terminates what is left in the job; a job that still has processes is kept in quarantine,
 /// an empty one is closed.
 /// </summary>
 static void Retire(KernelHandle job){
  try {
   TerminateJobObject(job,1);
   if(!Empty(job)){ lock(quarantine) quarantine.Add(job); return; }
  } catch {}
  job.Dispose();
 }
 internal void RequestStop(){ stop.Signal(); }
 internal void ForceStop(){ if(!TerminateJobObject(job,1)) throw new Win32Exception(); }
 internal bool Wait(int milliseconds){ return broker.Wait(milliseconds); }
 internal bool CleanupAndWait(int milliseconds){ return Poll(()=>Empty(job),milliseconds); }
 internal static bool WaitForQuarantine(int milliseconds){
  return Poll(()=>{
   lock(quarantine){
    for(int i=quarantine.Count-1;i>=0;i--) if(Empty(quarantine[i])){ quarantine[i].Dispose(); quarantine.RemoveAt(i); }
    return quarantine.Count==0;
   }
  },milliseconds);
 }
 static bool Poll(Func<bool> done,int milliseconds){
  Stopwatch sw=Stopwatch.StartNew();
  while(!done()){
   if(sw.ElapsedMilliseconds>=milliseconds) return false;
   Thread.Sleep(50);
  }
  return true;
 }
 public void Dispose(){
  if(disposed) return;
  disposed=true;
  Retire(job);
  broker.Dispose();
  sender.Dispose();
  stop.Dispose();
 }
}
}
