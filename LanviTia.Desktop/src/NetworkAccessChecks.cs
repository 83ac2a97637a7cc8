/*
 * Self-tests for the Windows network-access preflight and for the tunnel broker's request
 * handling; each expectation is reported through a callback rather than by throwing.
 * CheckTransport builds a synthetic profile and serialises it into a first broker request. It then
 * checks request-id extraction, error-code filtering, and how PrepareTransport handles the object
 * its preflight returns, including for malformed, expired and cancelled requests. Run calls
 * CheckTransport, then drives WindowsNetworkAccess.Ensure and CreateRule against Fake, an
 * in-memory firewall policy. Fake's counters and hooks show which reads, adds and removes happened
 * and can inject changes or failures between them.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTia.Core;

namespace LanviTia.Desktop;

static class NetworkAccessChecks
{
 internal static void CheckTransport(Action<bool,string> check)
 {
  // The lease expires two hours ahead so the first request is not expired. The 64-character key
  // fills every key slot of the profile.
  var expires=DateTimeOffset.UtcNow.AddHours(2);var key=new string('a',64);
  var profile=new ServiceConnectionProfile("amneziawg31","192.0.2.1:443",key,key,"10.1.0.2/32",new[]{"1.1.1.1"},new[]{"0.0.0.0/0"},"block",1372,key,expires);
  // This serialised payload is the first request in every PrepareTransport case below; the failing
  // variants are derived from it by string replacement or JSON editing.
  var first=JsonSerializer.Serialize(WindowsTunnelController.ConfigPayload(new ServiceReadyLease("synthetic",key,profile,expires),Array.Empty<string>()));
  using(var parsed=JsonDocument.Parse(first))
  {var id=parsed.RootElement.GetProperty("id").GetString();check(WindowsTunnelBroker.ExtractRequestId(first)==id,"error response is bound to request id");}
  // A request with two id properties must yield no id, so an error reply can never be addressed to
  // an ambiguous request.
  check(WindowsTunnelBroker.ExtractRequestId("{\"id\":\"a\",\"id\":\"b\"}")==null,"duplicate id cannot receive error response");
  check(WindowsTunnelBroker.ExtractRequestId("{\"id\":\"bad id\"}")==null&&WindowsTunnelBroker.ExtractRequestId("{\"id\":\"a\"")==null,"malformed request has no reply id");
  // Known ServiceException codes must pass through SafeBrokerError unchanged, while any other
  // exception collapses to "runtime_protocol_error" without its message.
  foreach(var code in new[]{"runtime_start_failed","runtime_exited","lease_expired","invalid_config","untrusted_install","runtime_integrity_error"})check(WindowsTunnelBroker.SafeBrokerError(new ServiceException(code))==code,$"known phase failure retained: {code}");
  check(WindowsTunnelBroker.SafeBrokerError(new Exception("private data"))=="runtime_protocol_error","unknown failure cannot disclose details");
  var held=new Held();bool called=false;
  // The preflight must receive the profile's endpoint, and the object it returns must stay
  // undisposed while PrepareTransport's result is in use.
  using(WindowsTunnelBroker.PrepareTransport(first,endpoint=>{called=true;check(endpoint==profile.Endpoint,"preflight bound to validated endpoint");return held;},default))
   check(called&&!held.Disposed,"session permission held before runtime start");
  // Disposing PrepareTransport's result must dispose the object the preflight returned.
  check(held.Disposed,"connection lock disposed after session");
  var node=JsonNode.Parse(first)!;
  // An expires_at one hour in the past turns the third request below into an expired lease.
  node["config"]!["expires_at"]=DateTimeOffset.UtcNow.AddHours(-1).ToString("O");
  // The requests are a non-config status op, a payload with private_key renamed, and the expired
  // lease. Each must throw before the preflight callback is invoked.
  foreach(var request in new[]{"{\"id\":\"a\",\"op\":\"status\"}",first.Replace("private_key","unknown_field"),node.ToJsonString()})
  {called=false;var failed=false;try{using(WindowsTunnelBroker.PrepareTransport(request,_=>{called=true;return new Held();},default)){}}catch{failed=true;}check(failed&&!called,"malformed or expired first request cannot prepare network");}
  // Cancelling inside the preflight must make PrepareTransport throw OperationCanceledException.
  // It must still dispose the Held it got back, because the caller never receives that object to
  // dispose.
  using(var cts=new CancellationTokenSource()){held=new Held();var cancelled=false;try{using(WindowsTunnelBroker.PrepareTransport(first,_=>{cts.Cancel();return held;},cts.Token)){}}catch(OperationCanceledException){cancelled=true;}check(cancelled&&held.Disposed,"cancelled network preparation cannot launch runtime and releases lock");}
  // The policy error thrown by the preflight must propagate, so the using body that sets called
  // never runs.
  called=false;try{using(WindowsTunnelBroker.PrepareTransport(first,endpoint=>throw new ServiceException("network_policy_blocked"),default))called=true;}catch(ServiceException error)when(error.Code=="network_policy_blocked"){}
  check(!called,"policy failure stops before runtime launch");
 }

 /// <summary>
 /// Rows is the observed rule set, and the counters record each call. The On* hooks run after a
 /// read, add or remove, letting tests mutate state mid-operation. FailAdd and FailRemove throw
 /// IOException before Rows changes.
 /// </summary>
 sealed class Fake:INetworkFirewallPolicy
 {
  internal readonly List<ObservedNetworkRule> Rows=[];
  internal int State,Adds,Removes,Reads;
  internal Action<Fake>? OnRead,OnAdd,OnRemove;
  internal bool FailAdd,FailRemove;
  /// <summary>
  /// The checks below expect 0 to allow changes and expect 1, 2 and 99 to be refused as
  /// network_policy_blocked.
  /// </summary>
  public int ModifyState=>State;
  /// <summary>
  /// ToArray returns a snapshot, so changes a later hook makes to Rows do not alter what this read
  /// returned.
  /// </summary>
  public IReadOnlyList<ObservedNetworkRule> ReadManaged(){Reads++;OnRead?.Invoke(this);return Rows.ToArray();}
  public void Add(NetworkRule rule){Adds++;if(FailAdd)throw new IOException();Rows.Add(new ObservedNetworkRule(rule,true));OnAdd?.Invoke(this);}
  public void RemoveManaged(){Removes++;if(FailRemove)throw new IOException();Rows.Clear();OnRemove?.Invoke(this);}
  public void Dispose(){}
 }
 sealed class Held:IDisposable{internal bool Disposed;public void Dispose()=>Disposed=true;}
 internal static void Run(Action<bool,string> check)
 {
  CheckTransport(check);
  // The rule target is lanvitia-tunnel.exe in the installed App folder. The final checks show that
  // a different executable name is refused.
  var app=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"LanviTia","App","lanvitia-tunnel.exe");
  var old=WindowsNetworkAccess.CreateRule(app,"198.51.100.10:443");var target=WindowsNetworkAccess.CreateRule(app,"198.51.100.11:1234");
  // The counters show that Ensure adds a missing rule once, leaves an identical owned rule alone,
  // and replaces an owned rule for another endpoint by one remove followed by one add.
  var f=new Fake();WindowsNetworkAccess.Ensure(f,old);
  check(f.Adds==1&&f.Removes==0&&f.Rows.Single()==new ObservedNetworkRule(old,true),"network rule creation");
  WindowsNetworkAccess.Ensure(f,old);check(f.Adds==1&&f.Removes==0,"network rule idempotence");
  WindowsNetworkAccess.Ensure(f,target);check(f.Adds==2&&f.Removes==1&&f.Rows.Single().Rule==target,"network rule endpoint replacement");
  // The lambda captures the variable f, so it is reused below against each freshly built Fake; it
  // always targets the new endpoint.
  f=new Fake();f.Rows.Add(new ObservedNetworkRule(old,false));Action conflict=()=>WindowsNetworkAccess.Ensure(f,target);
  Throws(conflict,"network_rule_conflict","unowned rule refused");check(f.Adds==0&&f.Removes==0,"unowned rule remains intact");
  // Two identical owned rows also count as a conflict, and Ensure must neither add nor remove
  // anything.
  f=new Fake();f.Rows.Add(new ObservedNetworkRule(old,true));f.Rows.Add(new ObservedNetworkRule(old,true));Throws(conflict,"network_rule_conflict","duplicate rule refused");check(f.Adds==0&&f.Removes==0,"duplicate rules unchanged");
  f=new Fake();f.Rows.Add(new ObservedNetworkRule(new NetworkRule(app+".other",old.Address,old.Port),true));Throws(conflict,"network_rule_conflict","other executable refused");
  // Each restricted state must be refused before any add or remove happens.
  foreach(var state in new[]{1,2,99}){f=new Fake{State=state};Throws(()=>WindowsNetworkAccess.Ensure(f,old),"network_policy_blocked","restricted firewall policy refused");check(f.Adds==0&&f.Removes==0,"restricted policy unchanged");}
  f=new Fake();
  // An already-cancelled token must stop Ensure before it reads the rules at all.
  using(var cancelled=new CancellationTokenSource()){cancelled.Cancel();var stopped=false;try{WindowsNetworkAccess.Ensure(f,old,cancelled.Token);}catch(OperationCanceledException){stopped=true;}check(stopped&&f.Reads==0&&f.Adds==0,"cancel before access");}
  f=new Fake();
  // Cancelling from the read hook must stop Ensure after reading but before any change.
  using(var cancelled=new CancellationTokenSource()){f.OnRead=_=>cancelled.Cancel();var stopped=false;try{WindowsNetworkAccess.Ensure(f,old,cancelled.Token);}catch(OperationCanceledException){stopped=true;}check(stopped&&f.Adds==0&&f.Removes==0,"cancel before mutation");}
  // After the owned rule is removed, the hook plants an unowned copy, so the conflict must be seen
  // and no add attempted.
  f=new Fake();f.Rows.Add(new ObservedNetworkRule(old,true));f.OnRemove=x=>x.Rows.Add(new ObservedNetworkRule(old,false));
  Throws(conflict,"network_rule_conflict","rule surviving removal prevents replacement");check(f.Adds==0,"conflicting replacement never adds rule");
  f=new Fake();
  // Cancelling from the add hook still surfaces as cancellation, but the newly added rule stays as
  // the only row.
  using(var cancelled=new CancellationTokenSource()){f.OnAdd=_=>cancelled.Cancel();var stopped=false;try{WindowsNetworkAccess.Ensure(f,old,cancelled.Token);}catch(OperationCanceledException){stopped=true;}check(stopped&&f.Rows.Single().Rule==old,"cancel after add retains only the documented narrow permission");}
  f=new Fake{FailAdd=true};var ioFailed=false;try{WindowsNetworkAccess.Ensure(f,old);}catch(IOException){ioFailed=true;}check(ioFailed&&f.Rows.Count==0,"add failure propagated");
  // A failing remove must propagate the IOException and leave the old rule as the only row, with
  // no add attempted.
  f=new Fake{FailRemove=true};f.Rows.Add(new ObservedNetworkRule(old,true));ioFailed=false;try{WindowsNetworkAccess.Ensure(f,target);}catch(IOException){ioFailed=true;}check(ioFailed&&f.Adds==0&&f.Rows.Single().Rule==old,"remove failure preserves old rule");
  // After adding, Ensure must notice a rule that now reports not owned (network_access_failed) or
  // a policy state that became restricted (network_policy_blocked).
  f=new Fake();f.OnAdd=x=>x.Rows[0]=new ObservedNetworkRule(old,false);Throws(()=>WindowsNetworkAccess.Ensure(f,old),"network_access_failed","post-add tamper detected");
  f=new Fake();f.OnAdd=x=>x.State=1;Throws(()=>WindowsNetworkAccess.Ensure(f,old),"network_policy_blocked","policy change after add detected");
  // Each endpoint must be refused as invalid_config. The cases are loopback, a private range,
  // ports 0 and 65536, a leading-zero octet, IPv6 and a non-numeric port.
  foreach(var endpoint in new[]{"127.0.0.1:443","10.1.2.3:443","198.51.100.1:0","198.51.100.1:65536","198.051.100.1:443","[::1]:443","198.51.100.1:abc"})Throws(()=>WindowsNetworkAccess.CreateRule(app,endpoint),"invalid_config","invalid network endpoint refused");
  Throws(()=>WindowsNetworkAccess.CreateRule(app+".other","198.51.100.1:443"),"untrusted_install","untrusted network executable refused");
  // Passes only when the action throws a ServiceException with exactly this code; any other
  // exception propagates out of Run.
  void Throws(Action action,string code,string name){bool ok=false;try{action();}catch(ServiceException error)when(error.Code==code){ok=true;}check(ok,name);}
 }
}
