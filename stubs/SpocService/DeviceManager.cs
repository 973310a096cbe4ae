// Stand-in for the robot controller's device manager (iiQKA.OS 2). It serves device_manager.proto
// on plain HTTP/2: one instance, the single point of control (granted at once to the first
// registered client that asks, released on ReleaseSpoc or when its registration stream closes),
// logins checked against one configured user, and the uploaded program files stored under a folder
// on disk. No robot, pendant approval or program analysis stands behind it.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Landalia.SpocService.Grpc;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace SpocService;

/// <summary>
/// Build registers one DeviceState as a singleton, so the login sessions, the control-client
/// registrations, the current holder of control and the instance id made at start are shared by the
/// interceptor and every service. Each call, except those to a method named Login, first passes the
/// interceptor's authorization check. The registry calls then require the instance id header. The
/// file calls also require that the caller's control token is the current holder.
/// </summary>
public static class DeviceManagerStandIn
{
    /// <summary>
    /// Options: --urls (default http://127.0.0.1:50051), --root (folder of the stored files,
    /// default ./device-manager-files), --user and --password (the login it accepts, default
    /// administrator / landalia).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2));
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:50051");
        builder.Services.AddSingleton(new DeviceState(
            Path.GetFullPath(builder.Configuration["root"] ?? "device-manager-files"),
            builder.Configuration["user"] ?? "administrator",
            builder.Configuration["password"] ?? "landalia"));
        builder.Services.AddGrpc(options => options.Interceptors.Add<AuthorizationInterceptor>());
        WebApplication app = builder.Build();
        app.MapGrpcService<Authentication>();
        app.MapGrpcService<Instances>();
        app.MapGrpcService<SpocRegistry>();
        app.MapGrpcService<Files>();
        return app;
    }
}

public sealed class DeviceState(string root, string user, string password)
{
    private readonly object gate = new();
    private readonly HashSet<string> registered = new();
    private string? holder;

    public string Root { get; } = root;
    public string InstanceId { get; } = Guid.NewGuid().ToString();
    public ConcurrentDictionary<string, byte> Sessions { get; } = new();

    public bool LoginMatches(string name, string secret) => name == user && secret == password;

    /// <summary>Accepts "Basic user:password", "Bearer session" and "SharedKey user:unix-seconds:HMAC-SHA256(password, user:unix-seconds)" within five minutes.</summary>
    public bool Authorized(string header)
    {
        string[] scheme = header.Split(' ', 2);
        if (scheme.Length != 2)
            return false;
        switch (scheme[0])
        {
            case "Basic":
                string[] login = Encoding.UTF8.GetString(Convert.FromBase64String(scheme[1])).Split(':', 2);
                return login.Length == 2 && LoginMatches(login[0], login[1]);
            case "Bearer":
                return Sessions.ContainsKey(scheme[1]);
            case "SharedKey":
                string[] parts = scheme[1].Split(':');
                if (parts.Length != 3 || parts[0] != user || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long stamp)
                    || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - stamp) > 300)
                    return false;
                string expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(parts[0] + ":" + parts[1])));
                return string.Equals(expected, parts[2], StringComparison.OrdinalIgnoreCase);
            default:
                return false;
        }
    }

    public void RequireInstance(ServerCallContext context)
    {
        if (context.RequestHeaders.GetValue("landalia-instance-id") != InstanceId)
            throw new RpcException(new Status(StatusCode.NotFound, "Unknown instance."));
    }

    public void RequireSpoc(ServerCallContext context)
    {
        RequireInstance(context);
        string? token = context.RequestHeaders.GetValue("landalia-spoc-token");
        lock (gate)
            if (token is null || token != holder)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "The caller does not hold the single point of control."));
    }

    public string Register()
    {
        string token = Guid.NewGuid().ToString("N");
        lock (gate)
            registered.Add(token);
        return token;
    }

    public void Unregister(string token)
    {
        lock (gate)
        {
            registered.Remove(token);
            if (holder == token)
                holder = null;
        }
    }

    /// <summary>Null when granted, else why not.</summary>
    public DenyReasonErrorCode? Grant(string token)
    {
        lock (gate)
        {
            if (!registered.Contains(token))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Unknown control-client token."));
            if (holder is not null && holder != token)
                return DenyReasonErrorCode.OtherControlClientWasGrantedSpoc;
            holder = token;
            return null;
        }
    }

    public void Release(string token)
    {
        lock (gate)
            if (holder == token)
                holder = null;
    }
}

/// <summary>Every call but Login needs an accepted authorization header.</summary>
public sealed class AuthorizationInterceptor(DeviceState state) : Interceptor
{
    private void Check(ServerCallContext context)
    {
        if (context.Method.EndsWith("/Login", StringComparison.Ordinal))
            return;
        string? header = context.RequestHeaders.GetValue("authorization");
        if (header is null || !state.Authorized(header))
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Login refused."));
    }

    public override Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
    {
        Check(context);
        return continuation(request, context);
    }

    public override Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(IAsyncStreamReader<TRequest> requestStream, ServerCallContext context, ClientStreamingServerMethod<TRequest, TResponse> continuation)
    {
        Check(context);
        return continuation(requestStream, context);
    }

    public override Task ServerStreamingServerHandler<TRequest, TResponse>(TRequest request, IServerStreamWriter<TResponse> responseStream, ServerCallContext context, ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        Check(context);
        return continuation(request, responseStream, context);
    }
}

public sealed class Authentication(DeviceState state) : AuthenticationService.AuthenticationServiceBase
{
    public override Task<LoginResponse> Login(LoginRequest request, ServerCallContext context)
    {
        if (!state.LoginMatches(request.Username, request.Password))
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Login refused."));
        string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        state.Sessions[session] = 0;
        return Task.FromResult(new LoginResponse { SessionToken = session });
    }
}

public sealed class Instances(DeviceState state) : InstanceService.InstanceServiceBase
{
    public override Task<ListInstancesResponse> ListInstances(ListInstancesRequest request, ServerCallContext context) =>
        Task.FromResult(new ListInstancesResponse { Instances = { new InstanceInfo { Identifier = state.InstanceId, Name = "R1", Location = state.Root } } });
}

public sealed class SpocRegistry(DeviceState state) : SpocRegistryService.SpocRegistryServiceBase
{
    public override async Task RegisterControlClient(RegisterControlClientRequest request, IServerStreamWriter<RegisterControlClientResponse> responseStream, ServerCallContext context)
    {
        state.RequireInstance(context);
        string token = state.Register();
        try
        {
            await responseStream.WriteAsync(new RegisterControlClientResponse { TokenAssigned = new TokenAssignedEvent { Token = token } });
            // Open until the client goes away; that releases its control.
            await Task.Delay(Timeout.Infinite, context.CancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            state.Unregister(token);
        }
    }

    public override async Task RequestSpoc(RequestSpocRequest request, IServerStreamWriter<RequestSpocResponse> responseStream, ServerCallContext context)
    {
        state.RequireInstance(context);
        DenyReasonErrorCode? denied = state.Grant(request.Token);
        await responseStream.WriteAsync(denied is null
            ? new RequestSpocResponse { Granted = new GrantedEvent() }
            : new RequestSpocResponse { Denied = new DeniedEvent { Reason = denied.Value } });
    }

    public override Task<ReleaseSpocResponse> ReleaseSpoc(ReleaseSpocRequest request, ServerCallContext context)
    {
        state.RequireInstance(context);
        state.Release(request.Token);
        return Task.FromResult(new ReleaseSpocResponse());
    }
}

/// <summary>Instance-relative paths, stored under the root folder.</summary>
public sealed class Files(DeviceState state) : FileService.FileServiceBase
{
    public override Task<CreateDirectoryResponse> CreateDirectory(CreateDirectoryRequest request, ServerCallContext context)
    {
        state.RequireSpoc(context);
        Directory.CreateDirectory(Path.Combine(state.Root, request.Path));
        return Task.FromResult(new CreateDirectoryResponse());
    }

    public override async Task<UploadFileResponse> UploadFile(IAsyncStreamReader<UploadFileRequest> requestStream, ServerCallContext context)
    {
        state.RequireSpoc(context);
        if (!await requestStream.MoveNext() || requestStream.Current.PartCase != UploadFileRequest.PartOneofCase.Path)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "The first message must name the file."));
        string path = requestStream.Current.Path;
        await using FileStream file = File.Create(Path.Combine(state.Root, path));
        while (await requestStream.MoveNext())
            requestStream.Current.Chunk.WriteTo(file);
        return new UploadFileResponse { Path = path, Size = file.Length };
    }
}
