/*
 * Runs a Windows service that listens on a named pipe and, on a client's start request, launches
 * one BrokerJob at a time, replying with its pid and creation value. AcceptAsync serves
 * connections one after another through ServeAsync, and WatchAsync polls the running job and
 * clears the active slot when it exits. The gate lock guards active, starting and stopping, which
 * OnStop sets before it cancels lifetime, closes the pipe and winds the job down. Main either runs
 * the service or performs one administrative command.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace LanviTia.WindowsService
{
internal sealed class ServiceHost : ServiceBase
{
	readonly object gate=new object();
	readonly CancellationTokenSource lifetime=new CancellationTokenSource();
	NamedPipeServerStream pipe;
	Task accept,monitor;
	BrokerJob active;
	bool stopping,starting;
	internal ServiceHost()
	{
		ServiceName=ServiceProtocol.Name;
		CanStop=true;
		CanShutdown=true;
		AutoLog=false;
	}
	protected override void OnStart(string[] args)
	{
		// Start is refused unless there are no arguments, the process is 64-bit and runs as
		// LocalSystem, and its base directory equals InstalledPaths.App, ignoring case and a
		// trailing backslash.
		if(args.Length!=0||!Environment.Is64BitProcess||!WindowsIdentity.GetCurrent().IsSystem||
			!string.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\'),InstalledPaths.App,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException();
		InstalledPaths.CheckTree(default(CancellationToken));
		using(ServiceControl service=ServiceControl.Open(0u,false)){service.Validate();}
		ProcessIdentity.AllowQueryOfOwnService();
		// The SDDL grants full access to SYSTEM and a fixed access mask to built-in users, and P
		// blocks inherited entries.
		pipe=NativePipe.CreateServer(ServiceProtocol.Pipe,"O:SYG:SYD:P(A;;FA;;;SY)(A;;0x0012019b;;;BU)");
		accept=AcceptAsync();
	}
	async Task AcceptAsync()
	{
		try
		{
			while(!lifetime.IsCancellationRequested)
			{
				await pipe.WaitForConnectionAsync(lifetime.Token).ConfigureAwait(false);
				// One server instance serves every client: the finally block disconnects it so the
				// next WaitForConnectionAsync can accept again, and errors from a single client
				// are swallowed.
				NamedPipeServerStream channel=pipe;
				try{await ServeAsync(channel).ConfigureAwait(false);}
				catch{}
				finally{if(channel.IsConnected)channel.Disconnect();}
			}
		}
		catch(OperationCanceledException){}
		catch(ObjectDisposedException){}
		catch
		{
			// A failure outside shutdown sets exit code 1 and stops the service from a pool thread
			// instead of from inside this task.
			if(!lifetime.IsCancellationRequested){ExitCode=1;ThreadPool.QueueUserWorkItem(delegate{try{Stop();}catch{}});}
		}
	}
	async Task ServeAsync(NamedPipeServerStream channel)
	{
		CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		try
		{
			// The whole exchange, including job creation, must finish within 5 seconds, or sooner
			// if lifetime is cancelled.
			timeout.CancelAfter(5000);
			ProcessIdentity sender=null;BrokerJob child=null;
			bool started=false,finished=false,reserved=false;
			var reply=new ServiceReply(channel);
			try
			{
				sender=new ProcessIdentity(NativePipe.ClientPid(channel),InstalledPaths.Desktop,false,NativePipe.ClientSession(channel),true);
				string line=await ServiceProtocol.ReadAsync(channel,timeout.Token).ConfigureAwait(false);
				// The pid is checked again after the read, so a client that exited or changed in
				// between is rejected.
				if(sender.Exited||NativePipe.ClientPid(channel)!=sender.Pid)throw new UnauthorizedAccessException();
				if(line=="LANVITIA/1 PING"){await reply.SendAndConfirmAsync("LANVITIA/1 READY",timeout.Token).ConfigureAwait(false);finished=true;return;}
				string dataPipe=ServiceProtocol.ParseStart(line);
				lock(gate)
				{
					if(stopping)throw new IOException();
					// A start is reserved only when no job is active, no other start is under way
					// and quarantine is clear without waiting; otherwise the client gets
					// service_busy.
					if(active==null&&!starting&&BrokerJob.WaitForQuarantine(0))
					{
						starting=true;
						reserved=true;
					}
				}
				if(!reserved)
				{
					await reply.SendAndConfirmAsync("LANVITIA/1 ERROR service_busy",timeout.Token).ConfigureAwait(false);finished=true;return;
				}
				child=new BrokerJob(sender,dataPipe,timeout.Token);
				// Clearing sender keeps the finally block from disposing it once it has been
				// passed to the job.
				sender=null;
				lock(gate)
				{
					// The stop check is repeated because OnStop may have begun while the job was
					// being created outside the lock.
					if(stopping||lifetime.IsCancellationRequested)throw new OperationCanceledException();
					active=child;started=true;monitor=WatchAsync(child);
				}
				await reply.SendAndConfirmAsync("LANVITIA/1 OK "+child.Pid+" "+child.Created,timeout.Token).ConfigureAwait(false);
				finished=true;
			}
			catch
			{
				// An unpublished job is disposed. A published one is asked to stop, with ForceStop
				// as the fallback, and WatchAsync clears it.
				if(child!=null)
				{
					if(!started)child.Dispose();
					else
					{
						try{child.RequestStop();}
						catch{child.ForceStop();}
					}
				}
			}
			finally
			{
				if(sender!=null)sender.Dispose();
				if(reserved)lock(gate){starting=false;}
			}
			if(!finished&&!reply.Attempted)
			{
				try
				{
					await reply.SendAndConfirmAsync("LANVITIA/1 ERROR service_unavailable",timeout.Token).ConfigureAwait(false);
				}
				catch{}
			}
		}
		finally{timeout.Dispose();}
	}
	async Task WatchAsync(BrokerJob child)
	{
		bool closed=false;
		try
		{
			await Task.Run(delegate
			{
				// The loop polls each second, and after cancellation every poll asks the job to
				// stop.
				while(!child.Wait(1000))
				{
					if(!lifetime.IsCancellationRequested)continue;
					try{child.RequestStop();}catch{child.ForceStop();}
				}
			}).ConfigureAwait(false);
			closed=true;
		}
		catch
		{
			try
			{
				child.ForceStop();
				closed=child.Wait(10000);
			}
			catch{}
		}
		// The job is disposed only if it is still the active one, so a job OnStop already cleared
		// is not disposed twice.
		if(closed)lock(gate){if(ReferenceEquals(active,child)){child.Dispose();active=null;}}
	}
	protected override void OnShutdown(){OnStop();}
	protected override void OnStop()
	{
		// The waits below add up to at most 20+180+15+10+10 = 235 seconds, which fits within the
		// 240 seconds requested.
		try{RequestAdditionalTime(240000);}catch(InvalidOperationException){}
		lock(gate){stopping=true;}
		lifetime.Cancel();
		if(pipe!=null)pipe.Dispose();
		if(accept!=null)
		try{if(!accept.Wait(20000))throw new System.TimeoutException();}
			catch(AggregateException){}
		BrokerJob child;
		lock(gate)
		{
			child=active;
			if(child!=null)
			try{child.RequestStop();}
				catch{child.ForceStop();}
		}
		if(child!=null)
		{
			// The job gets 180 seconds to exit after the stop request, then is forced and given 15
			// more.
			if(monitor!=null&&!monitor.Wait(180000))
			{
				lock(gate)
				{
					if(ReferenceEquals(active,child))child.ForceStop();
				}
				if(!monitor.Wait(15000))throw new System.TimeoutException();
			}
			lock(gate)
			{
				if(ReferenceEquals(active,child))
				{
					child.ForceStop();
					if(!child.CleanupAndWait(10000))throw new System.TimeoutException();
					child.Dispose();
					active=null;
				}
			}
		}
		if(!BrokerJob.WaitForQuarantine(10000))throw new System.TimeoutException();
	}
	static int Main(string[] args)
	{
		// Exit codes: 0 means success, 31 a failed run, bad arguments or a non-administrator, 32 a
		// timeout and 33 any other error, while --install returns 10 or 11.
		if(args.Length==0)
			try{Run(new ServiceHost());return 0;}
			catch{return 31;}
		if(args.Length!=1||!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))return 31;
		try
		{
			if(args[0]=="--install")
			{
				InstalledPaths.CheckTree(default(CancellationToken));
				return ServiceControl.Install()?10:11;
			}
			if(args[0]=="--stop")
				using(ServiceControl service=ServiceControl.Open(ServiceControl.Stop,true))return service==null?0:service.StopAndWait();
			if(args[0]=="--start")
				using(ServiceControl service=ServiceControl.Open(ServiceControl.Start,false)){service.EnsureRunning(CancellationToken.None);return 0;}
			if(args[0]=="--remove")
				using(ServiceControl service=ServiceControl.Open(ServiceControl.Delete,true))
				{
					if(service!=null)service.Remove();
					return 0;
				}
			return 31;
		}
		catch(System.TimeoutException){return 32;}
		catch{return 33;}
	}
}
}
