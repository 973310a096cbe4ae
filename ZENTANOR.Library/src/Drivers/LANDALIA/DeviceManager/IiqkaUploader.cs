using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Landalia.SpocService.Grpc;
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZENTANOR.Library.Drivers.LANDALIA.DeviceManager;

/// <summary>
/// One upload of a program to an iiQKA.OS 2 controller through its device manager: connect,
/// authenticate, resolve the instance, take the single point of control, create the target
/// folder and write the program and its additional files, reporting progress on the way.
/// </summary>
internal static class IiqkaUploader
{
    private const int ChunkSize = 16 * 1024;

    public static async Task<IiqkaUploadResult> UploadAsync(IiqkaUploadRequest request, IProgress<IiqkaUploadProgress> progress, CancellationToken cancellationToken)
    {
        List<(string Name, byte[] Bytes)> files = new() { (request.FileName, Encoding.UTF8.GetBytes(request.Code)) };
        files.AddRange(request.AdditionalFiles.Select(f => (f.Name, Encoding.UTF8.GetBytes(f.Content))));
        long total = files.Sum(f => (long)f.Bytes.Length);
        long sent = 0;
        string folder = request.RemoteFolder.Trim('/');
        string instanceId = "";
        try
        {
            progress.Report(new IiqkaUploadProgress(IiqkaUploadPhase.Connecting, 0, total));
            using GrpcChannel channel = CreateChannel(request.Address);

            progress.Report(new IiqkaUploadProgress(IiqkaUploadPhase.Authenticating, 0, total));
            Metadata auth = await AuthenticateAsync(channel, request, request.AuthMode, cancellationToken).ConfigureAwait(false);

            progress.Report(new IiqkaUploadProgress(IiqkaUploadPhase.ResolvingInstance, 0, total));
            ListInstancesResponse listed = await new InstanceService.InstanceServiceClient(channel)
                .ListInstancesAsync(new ListInstancesRequest(), auth, cancellationToken: cancellationToken).ConfigureAwait(false);
            List<IiqkaInstanceInfo> instances = listed.Instances.Select(i => new IiqkaInstanceInfo(i.Identifier, i.Name, i.Location)).ToList();
            // An empty Instance setting targets the controller's only instance; otherwise it names
            // one by id or name.
            IiqkaInstanceInfo? instance = request.Instance.Length == 0
                ? (instances.Count == 1 ? instances[0] : null)
                : instances.Find(i => i.Identifier == request.Instance || string.Equals(i.Name, request.Instance, StringComparison.OrdinalIgnoreCase));
            if (instance is null)
                return Failed(sent, request.Instance.Length == 0
                    ? $"The controller has {instances.Count} instances; name one in the Instance setting."
                    : $"The controller has no instance '{request.Instance}'.");
            instanceId = instance.Identifier;

            progress.Report(new IiqkaUploadProgress(IiqkaUploadPhase.WaitingForSpoc, 0, total));
            await using SpocSession spoc = await SpocSession.AcquireAsync(channel, auth, instance.Identifier, "ZENTANOR", cancellationToken).ConfigureAwait(false);
            FileService.FileServiceClient fileService = new(channel);

            progress.Report(new IiqkaUploadProgress(IiqkaUploadPhase.CreatingDirectory, 0, total));
            await fileService.CreateDirectoryAsync(new CreateDirectoryRequest { Path = folder }, spoc.WriteHeaders(), cancellationToken: cancellationToken).ConfigureAwait(false);

            foreach ((string name, byte[] bytes) in files)
            {
                progress.Report(new IiqkaUploadProgress(IiqkaUploadPhase.Uploading, sent, total));
                using AsyncClientStreamingCall<UploadFileRequest, UploadFileResponse> upload = fileService.UploadFile(spoc.WriteHeaders(), cancellationToken: cancellationToken);
                await upload.RequestStream.WriteAsync(new UploadFileRequest { Path = folder + "/" + name }).ConfigureAwait(false);
                for (int offset = 0; offset < bytes.Length; offset += ChunkSize)
                {
                    int count = Math.Min(ChunkSize, bytes.Length - offset);
                    await upload.RequestStream.WriteAsync(new UploadFileRequest { Chunk = ByteString.CopyFrom(bytes, offset, count) }).ConfigureAwait(false);
                    sent += count;
                    progress.Report(new IiqkaUploadProgress(IiqkaUploadPhase.Uploading, sent, total));
                }
                await upload.RequestStream.CompleteAsync().ConfigureAwait(false);
                UploadFileResponse stored = await upload.ResponseAsync.ConfigureAwait(false);

                progress.Report(new IiqkaUploadProgress(IiqkaUploadPhase.Verifying, sent, total));
                if (stored.Size != bytes.Length)
                    return Failed(sent, $"The controller stored {stored.Size} of {bytes.Length} bytes of {name}.", instanceId);
            }

            progress.Report(new IiqkaUploadProgress(IiqkaUploadPhase.Done, sent, total));
            return new IiqkaUploadResult { Success = true, BytesSent = sent, RemotePath = folder + "/" + request.FileName, InstanceId = instanceId };
        }
        catch (RpcException ex)
        {
            return Failed(sent, $"Device manager: {ex.Status.Detail} ({ex.StatusCode}).", instanceId);
        }
        catch (OperationCanceledException)
        {
            return Failed(sent, "The upload was cancelled or timed out.", instanceId);
        }
        catch (InvalidOperationException ex)
        {
            // SPOC denials and closed SPOC streams.
            return Failed(sent, ex.Message, instanceId);
        }
    }

    private static IiqkaUploadResult Failed(long sent, string error, string instanceId = "") =>
        new() { Success = false, BytesSent = sent, InstanceId = instanceId, Error = error };

    /// <summary>
    /// An address without a scheme is the controller's HTTPS endpoint (port 443 unless given),
    /// trusted when its certificate chains to the device manager's root CA; the name on the
    /// certificate is not compared, as controllers are reached by IP address. An http:// address
    /// speaks plain HTTP/2.
    /// </summary>
    private static GrpcChannel CreateChannel(string address)
    {
        Uri uri = new(address.Contains("://", StringComparison.Ordinal) ? address : "https://" + address);
        SocketsHttpHandler handler = new();
        if (uri.Scheme == Uri.UriSchemeHttps)
            handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) => ChainsToRootCa(certificate);
        return GrpcChannel.ForAddress(uri, new GrpcChannelOptions { HttpHandler = handler, DisposeHttpClient = true });
    }

    private static bool ChainsToRootCa(X509Certificate? certificate)
    {
        if (certificate is null)
            return false;
        using X509Chain chain = new();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(new X509Certificate2(Convert.FromBase64String(LandaliaRootCa.Base64)));
        return chain.Build(new X509Certificate2(certificate));
    }

    /// <summary>
    /// The headers every later call carries. Basic sends the login as HTTP Basic; SharedKey signs
    /// the user name and the time with the password (HMAC-SHA256), so the password itself is not
    /// sent; Kratos logs in and sends the session token; Auto does the same and falls back to
    /// Basic where the device manager has no login service.
    /// </summary>
    private static async Task<Metadata> AuthenticateAsync(GrpcChannel channel, IiqkaUploadRequest request, IiqkaAuthMode mode, CancellationToken cancellationToken)
    {
        Metadata headers = new();
        switch (mode)
        {
            case IiqkaAuthMode.Basic:
                headers.Add("authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(request.Username + ":" + request.Password)));
                break;
            case IiqkaAuthMode.SharedKey:
                string stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                string signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(request.Password), Encoding.UTF8.GetBytes(request.Username + ":" + stamp)));
                headers.Add("authorization", $"SharedKey {request.Username}:{stamp}:{signature}");
                break;
            default:
                try
                {
                    LoginResponse login = await new AuthenticationService.AuthenticationServiceClient(channel)
                        .LoginAsync(new LoginRequest { Username = request.Username, Password = request.Password }, cancellationToken: cancellationToken).ConfigureAwait(false);
                    headers.Add("authorization", "Bearer " + login.SessionToken);
                }
                catch (RpcException ex) when (mode == IiqkaAuthMode.Auto && ex.StatusCode == StatusCode.Unimplemented)
                {
                    return await AuthenticateAsync(channel, request, IiqkaAuthMode.Basic, cancellationToken).ConfigureAwait(false);
                }
                break;
        }
        return headers;
    }
}
