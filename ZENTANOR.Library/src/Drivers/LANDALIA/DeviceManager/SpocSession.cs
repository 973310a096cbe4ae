/*
 * Acquires and holds a SPOC grant from a gRPC registry service for a remote control station.
 * AcquireAsync registers a control client over a server stream, waits for its token, then requests
 * SPOC with that token and returns a session only once the grant arrives; a failure at either step
 * disposes whatever was already opened. While a session lives, a background drain keeps reading
 * the registration stream, and WriteHeaders adds the token to copies of the headers for later
 * calls. DisposeAsync releases the grant, stops the drain and closes the registration stream,
 * doing so once.
 */
using Grpc.Core;
using Landalia.SpocService.Grpc;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZENTANOR.Library.Drivers.LANDALIA.DeviceManager;

/// <summary>
/// Thrown only when the RequestSpoc stream answers Denied, keeping the server's reason code in
/// Reason.
/// </summary>
internal sealed class SpocDeniedException : InvalidOperationException
{
    public DenyReasonErrorCode Reason
    {
        get;
    }

    public SpocDeniedException(DenyReasonErrorCode reason)
        : base(FormattableString.Invariant($"SPOC request denied: {reason}"))
        => Reason = reason;
}

internal sealed class SpocSession : IAsyncDisposable
{
    private readonly SpocRegistryService.SpocRegistryServiceClient client;
    private readonly Metadata headers;
    private readonly AsyncServerStreamingCall<RegisterControlClientResponse> register;
    private readonly Task drain;
    private readonly CancellationTokenSource drainCts = new();
    /// <summary>
    /// Starts at 0 and DisposeAsync sets it to 1 with Interlocked.Exchange, so only the first call
    /// does the release work.
    /// </summary>
    private int disposed;

    public string Token
    {
        get;
    }

    private SpocSession(SpocRegistryService.SpocRegistryServiceClient client, Metadata headers, AsyncServerStreamingCall<RegisterControlClientResponse> register, string token)
    {
        this.client = client;
        this.headers = headers;
        this.register = register;
        Token = token;
        // The drain starts with the session itself, so even a session disposed after a failed
        // RequestSpoc has a running drain to cancel and await.
        drain = DrainAsync(register, drainCts.Token);
    }

    public static async Task<SpocSession> AcquireAsync(ChannelBase channel, Metadata authHeaders, string instanceId, string clientName, CancellationToken cancellationToken)
    {
        SpocRegistryService.SpocRegistryServiceClient client = new(channel);
        Metadata headers = new();
        // Entries are copied into a new Metadata, so adding the instance id leaves the caller's
        // authHeaders unchanged.
        foreach (Metadata.Entry entry in authHeaders)
            headers.Add(entry);
        headers.Add("Landalia-Instance-Id", instanceId);

        AsyncServerStreamingCall<RegisterControlClientResponse> register = client.RegisterControlClient(
            new RegisterControlClientRequest { ControlClient = new ControlClientDescription { Name = clientName, Type = ControlClientType.RemoteControlStation } },
            headers);
        string? token = null;
        try
        {
            // Events other than TokenAssigned and Denied are skipped; the loop stops at the first
            // token.
            while (await register.ResponseStream.MoveNext(cancellationToken).ConfigureAwait(false))
            {
                RegisterControlClientResponse response = register.ResponseStream.Current;
                if (response.SpocEventCase is RegisterControlClientResponse.SpocEventOneofCase.TokenAssigned)
                {
                    token = response.TokenAssigned.Token;
                    break;
                }

                if (response.SpocEventCase is RegisterControlClientResponse.SpocEventOneofCase.Denied)
                    throw new InvalidOperationException(FormattableString.Invariant($"Control-client registration denied: {response.Denied.Reason}"));
            }

            // Covers a stream that ends without a token as well as one that assigns an empty
            // token.
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("Registration stream closed before a token was assigned.");
        }
        catch
        {
            // No session exists yet at this point, so the registration call is disposed here
            // before the exception is rethrown.
            register.Dispose();
            throw;
        }

        SpocSession session = new(client, headers, register, token);
        try
        {
            using AsyncServerStreamingCall<RequestSpocResponse> request = client.RequestSpoc(new RequestSpocRequest { Token = token }, headers);
            while (await request.ResponseStream.MoveNext(cancellationToken).ConfigureAwait(false))
            {
                RequestSpocResponse response = request.ResponseStream.Current;
                // Events other than these three are ignored and reading continues until one
                // arrives or the stream ends.
                switch (response.SpocEventCase)
                {
                    case RequestSpocResponse.SpocEventOneofCase.Granted:
                        return session;
                    case RequestSpocResponse.SpocEventOneofCase.Denied:
                        throw new SpocDeniedException(response.Denied.Reason);
                    case RequestSpocResponse.SpocEventOneofCase.Revoked:
                        throw new InvalidOperationException("SPOC was revoked before it was granted.");
                }
            }

            throw new InvalidOperationException("SPOC request stream closed without a grant.");
        }
        catch
        {
            // Any failure after registration, cancellation included, disposes the session, which
            // tries to release the token and closes the registration stream.
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public Metadata WriteHeaders()
    {
        Metadata headers = new();
        foreach (Metadata.Entry entry in this.headers)
            headers.Add(entry);

        // The same token is written under both header names.
        headers.Add("Landalia-Spoc-Tokens", Token);
        headers.Add("Landalia-Spoc-Token", Token);
        return headers;
    }

    private static async Task DrainAsync(AsyncServerStreamingCall<RegisterControlClientResponse> register, CancellationToken ct)
    {
        try
        {
            while (await register.ResponseStream.MoveNext(ct).ConfigureAwait(false))
            {
            }
        }
        catch (OperationCanceledException)
        {
            // The session is already shutting down.
        }
        catch (RpcException)
        {
            // The stream is torn down on disposal.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second or concurrent call sees 1 already set and returns at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
            return;

        try
        {
            // The three-second deadline bounds how long disposal waits on the release call.
            await client.ReleaseSpocAsync(new ReleaseSpocRequest { Token = Token }, headers, deadline: DateTime.UtcNow.AddSeconds(3)).ConfigureAwait(false);
        }
        catch (RpcException)
        {
            // The registration stream disconnect is the fallback release path.
        }

        // Cancelling ends the drain's MoveNext, and the drain is awaited before register is
        // disposed, so the stream is not disposed while still being read.
        drainCts.Cancel();
        try { await drain.ConfigureAwait(false); } catch { /* background drain already owns stream failure */ }
        register.Dispose();
        drainCts.Dispose();
    }
}
