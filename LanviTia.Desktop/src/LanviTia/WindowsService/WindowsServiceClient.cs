using System.ComponentModel;
using System.IO.Pipes;
using System.Security.Principal;
using LanviTia.Core;
using LanviTia.Desktop;

namespace LanviTia.WindowsService;

/// <summary>
/// Asks the installed service to start a SYSTEM broker for one data pipe, over the control pipe.
/// </summary>
internal static class WindowsServiceClient{
 /// <summary>
 /// Makes sure the service runs, checks that the control pipe's server is that service's process,
 /// sends START and reads one reply. For OK the broker is opened by image and creation time (a
 /// user cannot read a SYSTEM token), its creation time must match and ACK confirms it. An ERROR
 /// reply keeps its code when the protocol knows it; any other failure is service_unavailable,
 /// and a failed identity check service_identity_error. Caller cancellation stays cancellation.
 /// </summary>
 internal static async Task<ProcessIdentity> LaunchAsync(WindowsRuntimeFiles runtime,string dataPipe,CancellationToken ct){
  // As for the legacy broker, the install is verified before the service is asked for anything.
  runtime.RequireTrustedInstall();
  string request=ServiceProtocol.Start(dataPipe);
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
  deadline.CancelAfter(TimeSpan.FromSeconds(30));
  ProcessIdentity? service=null;ProcessIdentity? broker=null;
  try{
   int pid=await Task.Run(()=>{using ServiceControl control=ServiceControl.Open(ServiceControl.Start);return control.EnsureRunning(deadline.Token);},deadline.Token).ConfigureAwait(false);
   // The service process is held open from here, so its pid cannot be reused while the pipe is
   // checked.
   try{service=new ProcessIdentity(pid,InstalledPaths.Service,true,null,false);}catch{throw new ServiceException("service_identity_error");}
   using var pipe=new NamedPipeClientStream(".",ServiceProtocol.Pipe,PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Identification);
   await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
   try{PipeIdentity.CheckServer(pipe,service.Pid);if(service.Exited)throw new InvalidOperationException();}catch{throw new ServiceException("service_identity_error");}
   await ServiceProtocol.SendAsync(pipe,request,deadline.Token).ConfigureAwait(false);
   string reply=await ServiceProtocol.ReadAsync(pipe,deadline.Token).ConfigureAwait(false);
   if(reply.StartsWith("LANVITIA/1 ERROR ",StringComparison.Ordinal)){string code=reply.Substring("LANVITIA/1 ERROR ".Length);throw new ServiceException(ServiceProtocol.KnownError(code)?code:"service_unavailable");}
   ServiceProtocol.LaunchIdentity launch=ServiceProtocol.ParseLaunch(reply);
   try{broker=new ProcessIdentity(launch.Pid,InstalledPaths.Desktop,true,null,false);}catch{throw new ServiceException("service_identity_error");}
   if(broker.Created!=launch.Created)throw new ServiceException("service_identity_error");
   await ServiceProtocol.SendAsync(pipe,"LANVITIA/1 ACK",deadline.Token).ConfigureAwait(false);
   ProcessIdentity result=broker;broker=null;return result;
  }
  catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
  catch(ServiceException){throw;}
  // Only ServiceControl.Validate throws this here: the registered service is not the installed one.
  catch(UnauthorizedAccessException){throw new ServiceException("service_identity_error");}
  catch{throw new ServiceException("service_unavailable");}
  finally{broker?.Dispose();service?.Dispose();}
 }
}
