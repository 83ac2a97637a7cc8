/*
 * Runs the installer's VPN prerequisite check and maps every outcome to a distinct integer, with 0
 * meaning ready. Run walks an IInstallVpnEnvironment in a fixed order: elevation, pinning trusted
 * files, network policy, opening the driver, creating a probe adapter and reading the driver
 * version. It checks cancellation between steps, and nested using blocks release the probe, the
 * driver and the pin in reverse order on every exit. InstalledEnvironment is the real environment,
 * built on WindowsRuntimeFiles, a COM firewall policy and the Wintun DLL loaded through kernel32.
 * WindowsVpnPreparationChecks drives Run with a recording fake and asserts the result and event
 * order for each failure and cancellation point.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using LanviTia.Core;

namespace LanviTia.Desktop;

// Narrow installer prerequisite endpoint. Its integer results are distinct so
// cancellation cannot look like a driver failure and driver failure cannot
// look like a policy failure.
internal static class WindowsVpnPreparation {
  /// <summary>
  /// Codes run from 21 to 27, leaving 0 for success.
  /// </summary>
  internal const int PermissionDenied = 21;
  internal const int UntrustedInstall = 22;
  internal const int PolicyBlocked = 23;
  internal const int NetworkUnavailable = 24;
  internal const int DriverFailed = 25;
  internal const int Cancelled = 26;
  internal const int PreparationFailed = 27;

  internal static int Run(IInstallVpnEnvironment environment,
                          CancellationToken ct = default) {
    try {
      // Cancellation before any step reaches the outer catch and returns Cancelled.
      ct.ThrowIfCancellationRequested();
      // A non-elevated caller returns before anything is acquired, so there is nothing to release.
      if (!environment.Elevated) return PermissionDenied;
      IDisposable pin;
      // Any exception from pinning maps to UntrustedInstall. The pin is assigned only on success,
      // so the using below covers only a pin that was actually acquired.
      try {
        pin = environment.PinTrustedFiles();
      } catch {
        return UntrustedInstall;
      }
      // The pin is disposed on every exit from this block, returns included, so unpin is the last
      // event.
      using (pin) {
        ct.ThrowIfCancellationRequested();
        try {
          environment.CheckNetworkPolicy();
        } catch (ServiceException ex) when (ex.Code == "network_policy_blocked") {
          return PolicyBlocked;
        } catch {
          return NetworkUnavailable;
        }
        ct.ThrowIfCancellationRequested();
        try {
          // The driver is disposed after the nested probe, so the adapter is closed before the
          // module is unloaded.
          using var driver = environment.OpenDriver();
          ct.ThrowIfCancellationRequested();
          using (driver.CreateProbe()) {
            ct.ThrowIfCancellationRequested();
            // A running version of 0 counts as failure. The return still closes the probe, then
            // unloads the driver.
            if (driver.RunningVersion() == 0U) return DriverFailed;
            ct.ThrowIfCancellationRequested();
          }
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
          return Cancelled;
        } catch {
          return DriverFailed;
        }
      }
      return 0;
    } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
      return Cancelled;
    } catch {
      return PreparationFailed;
    }
  }

  /// <summary>
  /// No token is passed, so the cancellation checks in Run never fire on this path.
  /// </summary>
  internal static int RunInstalled(WindowsRuntimeFiles runtime)
    => Run(new InstalledEnvironment(runtime));

  private sealed class InstalledEnvironment : IInstallVpnEnvironment {
    private readonly WindowsRuntimeFiles files;
    public InstalledEnvironment(WindowsRuntimeFiles runtime) => files = runtime;
    public bool Elevated => new WindowsPrincipal(WindowsIdentity.GetCurrent())
      .IsInRole(WindowsBuiltInRole.Administrator);
    public IDisposable PinTrustedFiles() {
      // The install is verified before the pin is taken. The handle from Acquire is what Run holds
      // as the pin.
      files.RequireTrustedInstall();
      return files.Acquire();
    }
    public void CheckNetworkPolicy() {
      using var policy = new ComNetworkFirewallPolicy();
      // Any nonzero modify state counts as blocked. The COM policy is released as soon as it has
      // been read.
      if (policy.ModifyState != 0)
        throw new ServiceException("network_policy_blocked");
    }
    public IInstallVpnDriver OpenDriver()
      => new InstallDriver(files.WintunPath);
  }

  private sealed class InstallDriver : IInstallVpnDriver {
    /// <summary>
    /// These flags restrict the DLL's dependency search to its own directory and System32.
    /// </summary>
    private const uint SearchDllLoadDir = 0x100;
    private const uint SearchSystem32 = 0x800;

    private readonly Library module;
    private readonly Create create;
    private readonly Close close;
    private readonly Version version;

    /// <summary>
    /// The path is loaded directly. An invalid handle is disposed, and the Win32Exception carries
    /// the last error.
    /// </summary>
    internal InstallDriver(string absolutePinnedPath) {
      module = LoadLibraryExW(absolutePinnedPath, IntPtr.Zero,
                              SearchDllLoadDir | SearchSystem32);
      if (module.IsInvalid) {
        module.Dispose();
        throw new Win32Exception();
      }
      // If an export is missing, the module is freed before rethrowing, because a failed
      // constructor leaves no object that Dispose could be called on.
      try {
        create = Export<Create>("WintunCreateAdapter");
        close = Export<Close>("WintunCloseAdapter");
        version = Export<Version>("WintunGetRunningDriverVersion");
      } catch {
        module.Dispose();
        throw;
      }
    }

    public IDisposable CreateProbe() {
      // A fresh GUID serves as both the adapter name suffix and the requested GUID, so the probe
      // only ever creates and closes its own adapter.
      var guid = Guid.NewGuid();
      IntPtr adapter = create("LanviTia Setup " + guid.ToString("N"),
                              "Wintun", ref guid);
      // A null adapter becomes a Win32Exception built from the error recorded by the SetLastError
      // delegate.
      if (adapter == IntPtr.Zero) throw new Win32Exception();
      return new Probe(adapter, close);
    }

    public uint RunningVersion() => version();
    public void Dispose() => module.Dispose();

    /// <summary>
    /// Looks up an export by name and wraps it as a delegate. A missing export becomes a
    /// Win32Exception.
    /// </summary>
    private T Export<T>(string name) where T : Delegate {
      IntPtr pointer = GetProcAddress(module, name);
      if (pointer == IntPtr.Zero) throw new Win32Exception();
      return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    /// <summary>
    /// Owns the module handle. A handle of 0 or -1 is invalid, and release calls FreeLibrary.
    /// </summary>
    private sealed class Library : SafeHandleZeroOrMinusOneIsInvalid {
      public Library() : base(true) {}
      protected override bool ReleaseHandle() => FreeLibrary(handle);
    }

    private sealed class Probe : IDisposable {
      private IntPtr adapter;
      private readonly Close close;
      public Probe(IntPtr adapter, Close close) {
        this.adapter = adapter;
        this.close = close;
      }
      public void Dispose() {
        // Swapping in zero makes Dispose idempotent, so a second call finds zero and skips close.
        IntPtr value = Interlocked.Exchange(ref adapter, IntPtr.Zero);
        if (value != IntPtr.Zero) close(value);
      }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void Close(IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.Winapi,
                              CharSet = CharSet.Unicode,
                              SetLastError = true)]
    private delegate IntPtr Create(string name, string type,
                                   ref Guid requestedGuid);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint Version();

    [DllImport("kernel32.dll", SetLastError = true,
              CharSet = CharSet.Unicode)]
    private static extern Library LoadLibraryExW(string file, IntPtr reserved,
                                                 uint flags);

    /// <summary>
    /// Export names are passed as ANSI, and ExactSpelling stops any A or W suffix lookup.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true,
              CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(Library module, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FreeLibrary(IntPtr module);
  }
}

/// <summary>
/// Feeds a recording fake through success, each prerequisite failure, cleanup failures and
/// cancellation at every step, and reports each outcome through check(passed, description).
/// </summary>
internal static class WindowsVpnPreparationChecks {
  internal static void Run(Action<bool, string> check) {
    var environment = new Fake();
    // Success must produce exactly this event order, with probe, module and pin released in
    // reverse order of acquisition.
    check(WindowsVpnPreparation.Run(environment) == 0 &&
            environment.Events.SequenceEqual(new[] {
              "privileges", "pin", "policy", "open", "create",
              "version", "close-probe", "unload", "unpin"
            }), "installation prepares and releases only its own test adapter while files are pinned");
    // Each prerequisite failure must return its own code without reaching adapter creation. A
    // failed open maps to DriverFailed.
    foreach (var (failure, result) in new[] {
      (new Fake { Admin = false }, WindowsVpnPreparation.PermissionDenied),
      (new Fake { Trust = false }, WindowsVpnPreparation.UntrustedInstall),
      (new Fake { Policy = false }, WindowsVpnPreparation.PolicyBlocked),
      (new Fake { Network = false }, WindowsVpnPreparation.NetworkUnavailable),
      (new Fake { Open = false }, WindowsVpnPreparation.DriverFailed)
    }) {
      check(WindowsVpnPreparation.Run(failure) == result &&
              !failure.Events.Contains("create"),
            "preparation prerequisite failure has fixed result and cannot create an adapter: " +
              result.ToString());
    }
    // When creation throws there is no probe to close, but the module still unloads and the pin is
    // released last.
    environment = new Fake { Create = false };
    check(WindowsVpnPreparation.Run(environment) ==
              WindowsVpnPreparation.DriverFailed &&
            environment.Events.Contains("unload") &&
            environment.Events.Last() == "unpin" &&
            !environment.Events.Contains("close-probe"),
          "failed adapter creation unloads module without closing a foreign adapter");
    environment = new Fake { Version = 0 };
    check(WindowsVpnPreparation.Run(environment) ==
              WindowsVpnPreparation.DriverFailed &&
            environment.Events.Contains("close-probe") &&
            environment.Events.Contains("unload") &&
            environment.Events.Last() == "unpin",
          "failed version verification cleans up the owned probe");
    // A throw while closing the probe or unloading the module must yield DriverFailed, not 0.
    foreach (var thrower in new[] { "probe", "module" }) {
      environment = new Fake { ThrowOnDispose = thrower };
      check(WindowsVpnPreparation.Run(environment) ==
                WindowsVpnPreparation.DriverFailed &&
              environment.Events.Last() == "unpin" &&
              environment.Events.Contains("unload"),
            "cleanup failure cannot be reported as ready: " + thrower);
    }
    // After cancels the token right after the named step is recorded, while "before" cancels up
    // front. For example, in the policy phase the check returns normally, then the next
    // cancellation check throws and Run returns Cancelled with unpin last.
    foreach (string phase in new[] { "before", "pin", "policy", "open",
                                     "create", "version" }) {
      using var cancellation = new CancellationTokenSource();
      environment = new Fake {
        After = step => { if (step == phase) cancellation.Cancel(); }
      };
      if (phase == "before") cancellation.Cancel();
      check(WindowsVpnPreparation.Run(environment, cancellation.Token) ==
              WindowsVpnPreparation.Cancelled,
            "preparation cancellation remains cancellation: " + phase);
      if (environment.Events.Contains("pin")) check(
        environment.Events.Last() == "unpin",
        "cancelled preparation releases pins: " + phase);
      if (environment.Events.Contains("create")) check(
        environment.Events.Contains("close-probe") &&
          environment.Events.Contains("unload"),
        "cancellation after probe creation releases its adapter and module: " + phase
      );
      // Cancellation at or before opening the driver must stop Run before create.
      if (phase is "before" or "pin" or "policy" or "open")
        check(!environment.Events.Contains("create"),
              "early cancellation prevents adapter creation: " + phase);
    }
  }

  private sealed class Resource : IDisposable {
    private readonly Action close;
    public Resource(Action close) => this.close = close;
    public void Dispose() => close();
  }

  /// <summary>
  /// The fake serves as both environment and driver, and OpenDriver returns the fake itself, so its
  /// Dispose records unload.
  /// </summary>
  private sealed class Fake : IInstallVpnEnvironment, IInstallVpnDriver {
    internal Action<string>? After;
    private void Note(string step) {
      Events.Add(step);
      After?.Invoke(step);
    }
    public bool Elevated { get { Note("privileges"); return Admin; } }
    public IDisposable PinTrustedFiles() {
      Note("pin");
      if (!Trust) throw new Exception();
      return new Resource(() => Note("unpin"));
    }
    public void CheckNetworkPolicy() {
      Note("policy");
      if (!Policy) throw new ServiceException("network_policy_blocked");
      if (!Network) throw new Exception();
    }
    public IInstallVpnDriver OpenDriver() {
      Note("open");
      if (!Open) throw new Exception();
      return this;
    }
    public IDisposable CreateProbe() {
      Note("create");
      if (!Create) throw new Exception();
      return new Resource(() => {
        Note("close-probe");
        if (ThrowOnDispose == "probe") throw new Exception();
      });
    }
    public uint RunningVersion() { Note("version"); return Version; }
    public void Dispose() {
      Note("unload");
      if (ThrowOnDispose == "module") throw new Exception();
    }
    /// <summary>
    /// The defaults let every step succeed, and each test overrides one of them.
    /// </summary>
    internal bool Admin = true, Trust = true, Policy = true,
      Network = true, Open = true, Create = true;
    internal uint Version = 1;
    /// <summary>
    /// An empty value means no dispose throws, while probe or module selects which release fails.
    /// </summary>
    internal string ThrowOnDispose = "";
    internal readonly System.Collections.Generic.List<string> Events = new();
  }
}
