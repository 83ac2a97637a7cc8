using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanviTia.Core;

namespace LanviTia.Desktop;

/// <summary>
/// The desktop's device store: one file per origin and account under the user's local application
/// data folder, holding the device id, the key pair made once by the tunnel helper, and the pending
/// operations. Each save writes a temporary file and then replaces the old one.
/// </summary>
internal sealed class DesktopDeviceStore(WindowsRuntimeFiles runtime, string? folder = null) : IDeviceStateStore
{
    private readonly string root = folder ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanviTia", "devices");

    /// <summary>
    /// A file that exists but cannot be read or parsed is device_storage_error; values that parse
    /// are returned as they are, for the enrollment manager to check.
    /// </summary>
    public async Task<DeviceState> LoadOrCreateAsync(string origin, string accountId, CancellationToken cancellationToken)
    {
        var path = PathFor(origin, accountId);
        if (File.Exists(path))
        {
            try
            {
                using var document = JsonDocument.Parse(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
                var saved = document.RootElement;
                var pending = saved.GetProperty("pending_operations").EnumerateObject()
                    .ToDictionary(x => x.Name, x => x.Value.GetString()!, StringComparer.Ordinal);
                return new DeviceState(saved.GetProperty("device_id").GetString()!, saved.GetProperty("private_key").GetString()!,
                    saved.GetProperty("public_key").GetString()!, pending);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch { throw new ServiceException("device_storage_error"); }
        }
        // The key pair comes from the pinned helper, whose integrity checks stay in force.
        var (privateKey, publicKey) = await runtime.KeygenAsync(cancellationToken).ConfigureAwait(false);
        var state = new DeviceState(Guid.NewGuid().ToString("N"), privateKey, publicKey);
        await SaveAsync(origin, accountId, state, cancellationToken).ConfigureAwait(false);
        return state;
    }

    public async Task SaveAsync(string origin, string accountId, DeviceState state, CancellationToken cancellationToken)
    {
        var path = PathFor(origin, accountId);
        var temporary = path + ".tmp";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["device_id"] = state.DeviceId,
            ["private_key"] = state.PrivateKeyHex,
            ["public_key"] = state.PublicKeyHex,
            ["pending_operations"] = state.PendingOperations,
        });
        try
        {
            Directory.CreateDirectory(root);
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { throw new ServiceException("device_storage_error"); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// The file name is a hash, so neither the origin nor the account id reaches the path.
    /// </summary>
    internal string PathFor(string origin, string accountId) => Path.Combine(root,
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(origin + "\0" + accountId))) + ".json");
}
