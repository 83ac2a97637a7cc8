using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using LanviTia.Core;

namespace LanviTia.Desktop;

/// <summary>
/// The user's start when the program runs with no arguments: a plain console flow that logs in,
/// lists the servers, prepares access, connects and watches the tunnel until Enter, then stops.
/// </summary>
internal static class DesktopConsole
{
    /// <summary>
    /// Checks the signed manifest; a newer version is offered through the update handoff, which
    /// asks Windows for consent. A failed check is one line, and the start goes on. True when the
    /// handoff started: the worker waits for this process to exit.
    /// </summary>
    internal static async Task<bool> OfferUpdateAsync(WindowsUpdateClient updates, TextReader input, TextWriter output)
    {
        try
        {
            var (manifest, json) = await updates.CheckAsync().ConfigureAwait(false);
            if (manifest.VersionCode <= Program.VersionCode) return false;
            output.WriteLine($"Доступно обновление {manifest.Version}:\n{manifest.ReleaseNotes}");
            output.Write("Установить сейчас? [y/N] ");
            if (input.ReadLine()?.Trim() is not ("y" or "Y")) return false;
            using var stage = Process.Start(WindowsUpdateHandoff.StageStartInfo(Guid.NewGuid().ToString("N"),
                Convert.ToHexStringLower(SHA256.HashData(json)), Environment.ProcessId, false));
            return stage is not null;
        }
        catch (Exception error)
        {
            output.WriteLine("Не удалось проверить обновления: " + (error is ServiceException service ? service.Code : error.GetType().Name));
            return false;
        }
    }

    /// <summary>
    /// Any failure prints its diagnostic with the stage reached and gives 1. A session that was
    /// opened is logged out on every path.
    /// </summary>
    internal static async Task<int> RunAsync(WindowsRuntimeFiles runtime, string origin, TextReader input, TextWriter output,
        HttpMessageHandler? handler = null, IDeviceStateStore? store = null)
    {
        var stage = "access";
        ServiceClient? client = null;
        ServiceSession? session = null;
        try
        {
            client = new ServiceClient(origin, handler);
            output.Write("Эл. почта: ");
            var email = input.ReadLine() ?? "";
            output.Write("Пароль: ");
            session = await client.LoginAsync(email, (input.ReadLine() ?? "").ToCharArray()).ConfigureAwait(false);
            // The devices call is refused for an account without access; the summary allows that.
            ServiceDevices? devices = null;
            try { devices = await client.DevicesAsync(session.Token).ConfigureAwait(false); } catch (ServiceException) { }
            var summary = SubscriptionSummary.Create(await client.MeAsync(session.Token).ConfigureAwait(false), devices, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
            output.WriteLine(summary.Status);
            output.WriteLine("Устройства: " + summary.Devices);
            output.WriteLine("Действует до: " + summary.Expiry);
            stage = "prepare";
            var rows = (await client.NodesAsync(session.Token).ConfigureAwait(false)).Select(node => new NodeRow(node)).ToArray();
            for (var i = 0; i < rows.Length; i++) output.WriteLine($"{i + 1}. {rows[i].Title}");
            ServiceNode? chosen = null;
            while (chosen is null)
            {
                output.Write("Номер сервера: ");
                var line = input.ReadLine() ?? throw new EndOfStreamException();
                if (int.TryParse(line, out var number) && number >= 1 && number <= rows.Length) chosen = rows[number - 1].Node;
            }
            var manager = new ServiceEnrollmentManager(origin, client, store ?? new DesktopDeviceStore(runtime),
                progress: step => stage = ConnectionFailure.Stage(step));
            var grant = await manager.PrepareAsync(session, chosen).ConfigureAwait(false);
            stage = "tunnel-start";
            await using var tunnel = new TunnelSession(new WindowsTunnelController(runtime));
            var began = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await tunnel.StartAsync(grant.Initial, default).ConfigureAwait(false);
            stage = "connection-check";
            output.WriteLine("Подключено. Нажмите Enter, чтобы отключиться.");
            var enter = Task.Run(input.ReadLine);
            await new TunnelMonitor().RunAsync(tunnel, grant, new ActiveServiceLease(grant, () => DateTimeOffset.UtcNow, () => Environment.TickCount64),
                began, () => !enter.IsCompleted, observation => output.WriteLine(observation), default).ConfigureAwait(false);
            await tunnel.StopAsync(default).ConfigureAwait(false);
            output.WriteLine("Отключено.");
            return 0;
        }
        catch (Exception error)
        {
            // A cancelled consent prompt comes wrapped in an OperationCanceledException.
            output.WriteLine(ConnectionFailure.Describe(error is OperationCanceledException { InnerException: Win32Exception consent } ? consent : error, stage));
            return 1;
        }
        finally
        {
            if (session is not null) { try { await client!.LogoutAsync(session.Token).ConfigureAwait(false); } catch (ServiceException) { } }
            client?.Dispose();
        }
    }
}
