using System.Globalization;
using System.Reflection;
using LanviTia.Core;

namespace LanviTia.Desktop;

internal static class Program {
  /// <summary>
  /// The version and version code come from the build file (Version and VersionCode), through
  /// the assembly metadata.
  /// </summary>
  internal static string Version => Metadata("Version");
  internal static int VersionCode =>
    int.Parse(Metadata("VersionCode"), NumberStyles.None, CultureInfo.InvariantCulture);

  private static string Metadata(string key) =>
    typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
      .Single(attribute => attribute.Key == key).Value!;

  /// <summary>
  /// Dispatches the modes the program launches itself with. 0 means done; any refusal or failure
  /// is non-zero, with the error code on standard error.
  /// </summary>
  internal static async Task<int> Main(string[] args) {
    try {
      var runtime = new WindowsRuntimeFiles(WindowsRuntimeIdentity.HelperHash,
                                            WindowsRuntimeIdentity.WintunHash);
      // The user's start. The control-service origin is a setting, with the fixed address as
      // its fallback; ServiceClient validates it like any origin.
      if (args.Length == 0) {
        using (var updates = new WindowsUpdateClient(Convert.FromBase64String(WindowsUpdateIdentity.PublicKey),
                                                     VersionCode, Version))
          if (await DesktopConsole.OfferUpdateAsync(updates, Console.In, Console.Out)) return 0;
        return await DesktopConsole.RunAsync(runtime,
          Environment.GetEnvironmentVariable("LANVITIA_ORIGIN") ?? ServiceOrigins.Transport, Console.In, Console.Out);
      }
      // The broker reports through its pipe, so its exit code carries nothing.
      if (await WindowsTunnelBroker.TryRunAsync(args, runtime)) return 0;
      if (args is ["--prepare-vpn"])
        return WindowsVpnPreparation.RunInstalled(runtime);
      if (args is ["--verify-install"]) {
        runtime.RequireTrustedInstall();
        return 0;
      }
      if (args[0] is "--stage-update" or "--apply-update-worker") {
        WindowsUpdateCommand command = WindowsUpdateCommand.Parse(args);
        if (command.Mode == "--stage-update") WindowsUpdateHandoff.Stage(command);
        else await WindowsUpdateHandoff.RunWorkerAsync(runtime, command, VersionCode, Version);
        return 0;
      }
      return 2;
    } catch (Exception error) {
      Console.Error.WriteLine(error is ServiceException service ? service.Code : error.GetType().Name);
      return 1;
    }
  }
}
