/*
 * Defines fixed service origins, the enrollment and device-state contracts, and a Windows updater.
 * The updater fetches an update manifest, streams the archive while checking its size and SHA-256,
 * and swaps the installed app directory under a journal file. CheckAsync reads the manifest bytes
 * under a size cap and passes them to WindowsUpdateManifest.Verify with the stored key, code and
 * version. DownloadAsync re-checks the manifest fields before it downloads. Apply moves the
 * current app to the backup path and the staged app into its place, undoing completed moves and
 * the registration if a later step throws.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviTia.Core;
public static class ServiceOrigins {
    public const string LegacyStorage = "https://203.0.113.10";
    public const string Updates = "https://update.service.example";
    public const string DomainTransport = "https://api.service.example";
    /// <summary>
    /// Transport and LegacyStorage are the same value, while DomainTransport is a separate origin.
    /// </summary>
    public const string Transport = LegacyStorage;
}
public enum ServicePreparationStage { Authorization, DeviceStorage, DeviceCatalog, DeviceBinding, ProfileRequest, NodeConfirmation, ProfileValidation }
public interface IDeviceStateStore {
    Task<DeviceState> LoadOrCreateAsync(string origin, string accountId, CancellationToken cancellationToken);
    Task SaveAsync(string origin, string accountId, DeviceState state, CancellationToken cancellationToken);
}
public interface IEnrollmentApi {
    Task<ServiceDevices> DevicesAsync(string token, CancellationToken cancellation = default);
    Task<ServiceDeviceReceipt> BindDeviceAsync(string token, string operationId, int slot,string deviceId,string publicKey,CancellationToken cancellation=default);
    Task<ServiceEnrollment> RequestEnrollmentAsync(string token, string operationId, string nodeId,string deviceId, CancellationToken cancellation = default);
    Task<ServiceEnrollment> EnrollmentAsync(string token, string id, CancellationToken cancellation = default);
}
public sealed class WindowsUpdateClient : IDisposable { private readonly HttpClient client;private readonly byte[] key;private readonly int code;private readonly string version;
 public static readonly Uri ManifestUri=new(ServiceOrigins.Updates+"/v1/app-updates/windows");
 /// <summary>
 /// With redirects disabled, a 3xx reply reaches RequireResponse unchanged and fails its status
 /// check. With decompression off, any content encoding stays visible in the headers, where
 /// RequireResponse rejects it.
 /// </summary>
 public WindowsUpdateClient(byte[] publicSpki,int currentCode,string currentVersion):this(publicSpki,currentCode,currentVersion,new SocketsHttpHandler{AllowAutoRedirect=false,UseProxy=false,UseCookies=false,AutomaticDecompression=DecompressionMethods.None}){}
 /// <summary>
 /// The key is cloned, so later changes to the caller's array do not affect verification. The
 /// ten-minute client timeout is an outer bound, and each call sets a shorter linked limit.
 /// </summary>
 public WindowsUpdateClient(byte[] publicSpki,int currentCode,string currentVersion,HttpMessageHandler handler){key=(byte[])publicSpki.Clone();code=currentCode;version=currentVersion;client=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(10)};}
 /// <summary>
 /// The linked source cancels on the caller's token or after 30 seconds. The raw JSON is returned
 /// alongside the parsed manifest.
 /// </summary>
 public async Task<(WindowsUpdateManifest Manifest,byte[] Json)> CheckAsync(CancellationToken ct=default){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));ct=timeout.Token;using var response=await client.GetAsync(ManifestUri,HttpCompletionOption.ResponseHeadersRead,ct);RequireResponse(response,ManifestUri);byte[] b=await ReadBounded(response.Content,WindowsUpdateManifest.ManifestLimit,ct);return (WindowsUpdateManifest.Verify(b,key,code,version),b);}
 /// <summary>
 /// Example: version "1.2.3" must come with the path
 /// "/downloads/LanviTia-Windows-1.2.3-preview-x64.zip". Each version part is 0 or 1–999 with no
 /// leading zero. The path begins with "/", so it resolves against the manifest's host.
 /// </summary>
 public async Task DownloadAsync(WindowsUpdateManifest manifest,Stream destination,IProgress<long>? progress=null,CancellationToken ct=default){if(manifest.DownloadPath!="/downloads/LanviTia-Windows-"+manifest.Version+"-preview-x64.zip"||!Regex.IsMatch(manifest.Version,"^(0|[1-9][0-9]{0,2})\\.(0|[1-9][0-9]{0,2})\\.(0|[1-9][0-9]{0,2})$")||manifest.SizeBytes is <1 or >WindowsUpdateManifest.ArchiveLimit||!Regex.IsMatch(manifest.Sha256,"^[0-9a-f]{64}$"))throw new ServiceException("invalid_update_manifest");using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(10));ct=timeout.Token;var uri=new Uri(ManifestUri,manifest.DownloadPath);
 // A declared Content-Length must equal SizeBytes. A missing length is allowed and is enforced by
 // counting bytes while reading.
 using var response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,ct);RequireResponse(response,uri);if(response.Content.Headers.ContentLength is {} length&&length!=manifest.SizeBytes)throw new ServiceException("invalid_update_archive");
 // Bytes go to the destination before the final hash check, so it may already hold the data when
 // the archive is rejected. The hash comparison runs in fixed time.
 using var source=await response.Content.ReadAsStreamAsync(ct);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[64*1024];long total=0;int read;while((read=await source.ReadAsync(buffer.AsMemory(0,buffer.Length),ct))>0){total+=read;if(total>manifest.SizeBytes)throw new ServiceException("invalid_update_archive");hash.AppendData(buffer,0,read);await destination.WriteAsync(buffer.AsMemory(0,read),ct);progress?.Report(total);}if(total!=manifest.SizeBytes||!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),Convert.FromHexString(manifest.Sha256)))throw new ServiceException("invalid_update_archive");}
 static void RequireResponse(HttpResponseMessage response,Uri uri){if(response.StatusCode!=HttpStatusCode.OK||response.RequestMessage?.RequestUri!=uri||response.Content.Headers.ContentEncoding.Count!=0)throw new ServiceException("update_network_error");}
 /// <summary>
 /// The declared length is checked first, then the running total. Example: with a limit of 4096,
 /// 4000 bytes followed by a 200-byte read gives 4200 and throws.
 /// </summary>
 static async Task<byte[]> ReadBounded(HttpContent content,int limit,CancellationToken ct){if(content.Headers.ContentLength is {} n&&n>limit)throw new ServiceException("invalid_update_manifest");using Stream stream=await content.ReadAsStreamAsync(ct);using var result=new MemoryStream();var buf=new byte[4096];while(true){int read=await stream.ReadAsync(buf,ct);if(read==0)break;if(result.Length+read>limit)throw new ServiceException("invalid_update_manifest");result.Write(buf,0,read);}return result.ToArray();}
 public void Dispose()=>client.Dispose();}
public static class WindowsUpdateTransaction {
 public static void Apply(string app,string stagedApp,string backup,string journal,Action commitRegistration,Action rollbackRegistration,Action<string>? checkpoint=null,Action? beforeSwitch=null,Action? afterRollback=null){
  // An existing journal means an earlier transaction did not finish, so no moves are attempted.
  if(File.Exists(journal)||Directory.Exists(journal))throw new ServiceException("update_recovery_required");bool movedOld=false,movedNew=false,journaled=false,done=false;
  // The journal is created with CreateNew and flushed to disk before either directory move. The
  // journaled flag is set as soon as the file opens, so a failed write still triggers the rollback
  // path.
  try{var recovery=JsonSerializer.SerializeToUtf8Bytes(new{stage=Path.GetFileName(Path.GetDirectoryName(stagedApp)!),old="App",backup=Path.GetFileName(backup),destination="App"});using(var stream=new FileStream(journal,FileMode.CreateNew,FileAccess.Write,FileShare.None)){journaled=true;stream.Write(recovery);stream.Flush(true);}checkpoint?.Invoke("journal");beforeSwitch?.Invoke();Directory.Move(app,backup);movedOld=true;checkpoint?.Invoke("old_moved");Directory.Move(stagedApp,app);movedNew=true;checkpoint?.Invoke("new_moved");commitRegistration();checkpoint?.Invoke("registered");done=true;}
  catch(Exception error){if(error is ServiceException service&&service.Code=="update_recovery_required")throw;if(journaled){rollbackRegistration();if(movedNew)Directory.Move(app,stagedApp);if(movedOld)Directory.Move(backup,app);afterRollback?.Invoke();File.Delete(journal);}throw;}
  // The journal is deleted only on success or after a rollback completes. If the rollback itself
  // throws, the journal remains, and the next Apply call demands recovery.
  if(done)File.Delete(journal);
 }
}
