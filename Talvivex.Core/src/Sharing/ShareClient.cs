using System.Buffers.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;

namespace Talvivex.Sharing;

/// <summary>
/// The client for the public Talvivex share API: upload, delete, list, and fetch a
/// thumbnail. One instance is shared across the app; it holds no mutable state beyond
/// the pooled <see cref="HttpClient"/>, so concurrent use is safe.
/// </summary>
/// <remarks>
/// An upload is retried once on a transient failure; every request runs under the
/// caller's cancellation, and errors are reported as a
/// <see cref="ShareClientException"/>.
/// </remarks>
public sealed class ShareClient
{
    /// <summary>
    /// Never disposed here; the instance may be the process-shared client, and requests must reuse
    /// its connection pool.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Applies only between the first attempt and the single retry; it is not a backoff for later
    /// attempts, because there are none.
    /// </summary>
    private readonly TimeSpan _retryDelay;

    /// <summary>
    /// Handed to a new DeviceChallengeClient on every upload attempt, so each attempt asks for its
    /// own attestation.
    /// </summary>
    private readonly DeviceKeyStore _deviceKeys;

    /// <summary>Create a client against <paramref name="baseUrl"/>, sharing <paramref name="httpClient"/>.</summary>
    /// <param name="baseUrl">The API root, scheme and host with no path.</param>
    /// <param name="httpClient">The client to send requests with; reused, never disposed.</param>
    /// <param name="retryDelay">How long to wait before the single retry.</param>
    /// <param name="deviceKeys">The device-bound signing key store; defaults to the shared one.</param>
    public ShareClient(Uri baseUrl, HttpClient httpClient,
        TimeSpan? retryDelay = null,
        DeviceKeyStore? deviceKeys = null)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentNullException.ThrowIfNull(httpClient);
        BaseUrl = baseUrl;
        _httpClient = httpClient;
        // With no delay given the retry waits 500 ms.
        _retryDelay = retryDelay ?? DefaultRetryDelay;
        _deviceKeys = deviceKeys ?? DeviceIdentity.Shared;
    }

    /// <summary>The API root, scheme and host with no path.</summary>
    public Uri BaseUrl { get; }

    /// <summary>
    /// Half a second lets a brief network drop or an upload that is still in progress settle before
    /// the one retry.
    /// </summary>
    private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>The process-shared client, recycling pooled connections every five minutes.</summary>
    public static HttpClient SharedHttpClient { get; } = CreateSharedHttpClient();

    /// <summary>
    /// A pooled connection lifetime of five minutes lets a long-lived client notice DNS changes.
    /// The 60-second timeout covers the send and the body read, because requests use
    /// ResponseContentRead.
    /// </summary>
    private static HttpClient CreateSharedHttpClient()
    {
        return new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
            { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>Builds a client for a base URL over the shared <see cref="HttpClient"/>.</summary>
    public static Func<Uri, ShareClient> DefaultClientFactory { get; } =
        baseUrl => new ShareClient(baseUrl, SharedHttpClient);

    /// <summary>
    /// Create a client backed by a freshly built message handler, so a caller can
    /// inject one (a platform handler, or a stub under test) without sharing a connection pool.
    /// </summary>
    public static ShareClient Create(Uri baseUrl, Func<HttpMessageHandler> handlerFactory,
        TimeSpan? retryDelay = null,
        DeviceKeyStore? deviceKeys = null)
    {
        // The handler factory is checked here; baseUrl reaches the constructor's own null check,
        // but only after the factory has already built a handler.
        ArgumentNullException.ThrowIfNull(handlerFactory);
        // disposeHandler is true, so disposing this HttpClient also disposes the handler it owns.
        return new ShareClient(baseUrl, new HttpClient(handlerFactory(), disposeHandler: true),
            retryDelay, deviceKeys);
    }

    /// <summary>An opaque, unique multipart boundary.</summary>
    public static string MakeBoundary() => MultipartBodyBuilder.MakeBoundary();

    /// <summary>The error code from a structured error body, if it carries one.</summary>
    public static string? ErrorCodeFrom(byte[] data) => ShareJson.ErrorCodeFrom(data);

    /// <summary>True when <paramref name="error"/> is likely to succeed on retry.</summary>
    public static bool IsTransient(ShareClientException error) => error.Kind switch
    {
        ShareClientErrorKind.Transport => IsTransient(error.TransportFailure),
        ShareClientErrorKind.Http => error.Status == 409 && error.Code == "upload_in_progress",
        _ => false
    };

    /// <summary>True when a transport <paramref name="failure"/> is worth retrying.</summary>
    public static bool IsTransient(ShareTransportFailure failure) => failure is
        ShareTransportFailure.TimedOut or ShareTransportFailure.NetworkConnectionLost or
        ShareTransportFailure.CannotConnectToHost or ShareTransportFailure.CannotFindHost or
        ShareTransportFailure.DnsLookupFailed or ShareTransportFailure.NotConnectedToInternet;

    /// <summary>Upload an image and return the new share.</summary>
    /// <param name="imageData">The encoded image to upload.</param>
    /// <param name="installationId">The device's identity.</param>
    /// <param name="appVersion">The application's version, for the share.</param>
    /// <param name="expiresInDays">Days until the share expires, or <c>null</c> for never.</param>
    /// <param name="proof">An optional proof sent with the upload.</param>
    /// <param name="proofKind">The kind of <paramref name="proof"/>, when one is sent.</param>
    public async ValueTask<ShareResponse> UploadAsync(
        byte[] imageData, string installationId, string appVersion, int? expiresInDays,
        CancellationToken cancellationToken = default, string? proof = null, string? proofKind = null)
    {
        // The key is made once per call and reused by both attempts, so the service can treat a
        // retry as the same upload and not create a second share.
        ArgumentNullException.ThrowIfNull(imageData);
        var endpoint = UploadEndpoint();
        var idempotencyKey = Guid.NewGuid().ToString("D");
        var options = new UploadOptions(installationId, appVersion, expiresInDays, proof, proofKind);

        // There are at most two attempts. The filter passes only while attempts is 1, so the
        // second failure propagates to the caller.
        var attempts = 0;
        while (true)
        {
            attempts++;
            // The request is rebuilt on every attempt, because a sent HttpRequestMessage cannot be
            // sent again. Each rebuild also fetches a fresh attestation and a new multipart
            // boundary.
            using var request = await BuildUploadRequestAsync(
                    endpoint, imageData, options, idempotencyKey, cancellationToken)
                .ConfigureAwait(false);

            try
            {
                return await PerformSingleUploadAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (ShareClientException error) when (IsTransient(error) && attempts < 2)
            {
                // Cancelling during the delay throws a plain OperationCanceledException, not a
                // ShareClientException of kind Cancelled.
                await Task.Delay(_retryDelay, cancellationToken).ConfigureAwait(false);
                // This check catches a cancellation that arrives right as the delay completes, so
                // no second request starts.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }

    /// <summary>Delete a share.</summary>
    /// <param name="shareId">The share to delete.</param>
    /// <param name="installationId">The device's identity.</param>
    public async ValueTask DeleteAsync(string shareId, string installationId,
        CancellationToken cancellationToken = default, string? proof = null, string? proofKind = null)
    {
        // Each component is escaped, so a share id containing "/" or "?" stays inside a single
        // path segment.
        var url = Endpoint("api", "v1", "shares", shareId);
        using var request = new HttpRequestMessage(HttpMethod.Delete, url);
        request.Headers.TryAddWithoutValidation("X-Installation-Id", installationId);
        if (!string.IsNullOrEmpty(proof))
        {
            request.Headers.TryAddWithoutValidation("X-Share-Proof", proof);
            // The proof kind is sent only alongside a proof; on its own it is dropped.
            if (!string.IsNullOrEmpty(proofKind))
                request.Headers.TryAddWithoutValidation("X-Share-Proof-Kind", proofKind);
        }

        var (_, status) = await PerformAsync(request, cancellationToken).ConfigureAwait(false);
        // A 404 counts as success, so deleting a share that is already gone, or repeating a
        // delete, does not fail.
        if (status is 204 or 404)
            return;

        throw new ShareClientException(ShareClientErrorKind.Http,
            $"delete failed with {status}", status: status);
    }

    /// <summary>
    /// List the device's live shares, or <c>null</c> when the service cannot list for us and
    /// the caller should fall back to its local history.
    /// </summary>
    /// <param name="installationId">The device's identity.</param>
    public async ValueTask<IReadOnlyList<RemoteShare>?> ListSharesAsync(
        string installationId, CancellationToken cancellationToken = default, string? proof = null, string? proofKind = null)
    {
        var url = Endpoint("api", "v1", "shares");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("X-Installation-Id", installationId);
        if (!string.IsNullOrEmpty(proof))
        {
            request.Headers.TryAddWithoutValidation("X-Share-Proof", proof);
            if (!string.IsNullOrEmpty(proofKind))
                request.Headers.TryAddWithoutValidation("X-Share-Proof-Kind", proofKind);
        }

        var (data, status) = await PerformAsync(request, cancellationToken).ConfigureAwait(false);

        // A 404 means the service cannot list for this device. The caller gets null and uses local
        // history instead of seeing an error.
        if (status == 404)
            return null;
        if (status != 200)
            throw new ShareClientException(ShareClientErrorKind.Http,
                $"listing failed with {status}", status: status, code: ShareJson.ErrorCodeFrom(data));

        ShareListResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<ShareListResponse>(data, ShareJson.Options);
        }
        catch (JsonException error)
        {
            throw new ShareClientException(ShareClientErrorKind.InvalidResponse,
                "share list was not JSON", innerException: error);
        }

        // A body of the JSON literal "null" deserializes to null without throwing, so it needs its
        // own check.
        if (response is null)
            throw new ShareClientException(ShareClientErrorKind.InvalidResponse, "share list was empty");
        return response.Shares;
    }

    /// <summary>Fetch the bytes of a share's thumbnail from its share host.</summary>
    public async ValueTask<byte[]> FetchThumbnailAsync(Uri url,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        var (data, status) = await PerformAsync(request, cancellationToken).ConfigureAwait(false);
        // Any 2xx is accepted here, unlike upload, which takes only 200 or 201.
        if (status is < 200 or >= 300)
            throw new ShareClientException(ShareClientErrorKind.Http,
                $"thumbnail fetch failed with {status}", status: status);
        return data;
    }

    /// <summary>
    /// Build a fresh upload request, carrying a device attestation when one is available.
    /// </summary>
    private async ValueTask<HttpRequestMessage> BuildUploadRequestAsync(Uri endpoint, byte[] imageData,
        UploadOptions options, string idempotencyKey, CancellationToken cancellationToken)
    {
        var fields = UploadFields(options);
        // The attestation is bound to the idempotency key, which stays the same across retries.
        // Its nonce comes from a fresh challenge on each attempt.
        var challenger = new DeviceChallengeClient(BaseUrl, _httpClient, _deviceKeys);
        var attestation = await challenger.AttestationAsync(options.InstallationId, idempotencyKey,
            cancellationToken).ConfigureAwait(false);
        // A null attestation sends the upload without device fields rather than failing it.
        if (attestation is not null)
        {
            fields["deviceNonce"] = attestation.Nonce;
            fields["deviceSignature"] = attestation.Signature;
            fields["devicePublicKey"] = attestation.PublicKeyBase64;
        }

        var boundary = MultipartBodyBuilder.MakeBoundary();
        byte[] body;
        try
        {
            body = MultipartBodyBuilder.Build(fields, UploadMediaAttributes(imageData), boundary);
        }
        catch (Exception error)
        {
            throw new ShareClientException(ShareClientErrorKind.BodyEncoding,
                "multipart body could not be built", innerException: error);
        }

        var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        request.Headers.TryAddWithoutValidation("X-Platform", "windows");

        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        // The boundary parameter has to match the one used to build the body, or the server cannot
        // split the parts.
        content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("boundary", boundary));
        request.Content = content;
        return request;
    }

    private async ValueTask<ShareResponse> PerformSingleUploadAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var (data, status) = await PerformAsync(request, cancellationToken).ConfigureAwait(false);
        // Both 200 and 201 are accepted. The error code is read from the body so IsTransient can
        // recognise a 409 upload_in_progress.
        if (status is not 201 and not 200)
            throw new ShareClientException(ShareClientErrorKind.Http,
                $"upload failed with {status}", status: status, code: ShareJson.ErrorCodeFrom(data));

        try
        {
            // A null result and a missing id both throw InvalidOperationException, so they share
            // the InvalidResponse path with malformed JSON.
            var share = JsonSerializer.Deserialize<ShareResponse>(data, ShareJson.Options)
                        ?? throw new InvalidOperationException("no id");
            if (string.IsNullOrEmpty(share.Id))
                throw new InvalidOperationException("no id");
            return share;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            throw new ShareClientException(ShareClientErrorKind.InvalidResponse,
                "upload response was not a share", innerException: error);
        }
    }

    private Uri UploadEndpoint() => Endpoint("api", "v1", "shares");

    /// <summary>Resolve a path under the base URL's own path, escaping each component.</summary>
    private Uri Endpoint(params string[] components)
    {
        var builder = new UriBuilder(BaseUrl);
        var path = builder.Path.TrimEnd('/');
        foreach (var component in components)
            path += "/" + Uri.EscapeDataString(component);
        builder.Path = path;
        // Any query or fragment on the base URL is dropped from every endpoint.
        builder.Query = string.Empty;
        builder.Fragment = string.Empty;
        return builder.Uri;
    }

    private static Dictionary<string, string> UploadFields(UploadOptions options)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["installationId"] = options.InstallationId,
            ["version"] = options.AppVersion
        };
        // The field is left out when no expiry is given, which means the share never expires.
        // ToString uses the current culture.
        if (options.ExpiresInDays is { } days)
            fields["expiresInDays"] = days.ToString();
        if (!string.IsNullOrEmpty(options.Proof))
        {
            fields["proof"] = options.Proof;
            if (!string.IsNullOrEmpty(options.ProofKind))
                fields["proofKind"] = options.ProofKind;
        }
        return fields;
    }

    /// <summary>
    /// Anything without a PNG signature is labelled JPEG, including empty data and other formats.
    /// </summary>
    private static MultipartMediaFile UploadMediaAttributes(byte[] imageData)
    {
        var isPng = ShareImages.HasPngSignature(imageData);
        return new MultipartMediaFile(
            "image",
            isPng ? "screenshot.png" : "screenshot.jpg",
            isPng ? "image/png" : "image/jpeg",
            imageData);
    }

    private async ValueTask<(byte[] Data, int Status)> PerformAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            // ResponseContentRead buffers the whole body under the client timeout before status
            // and data are returned.
            using var response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            var data = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            return (data, (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw new ShareClientException(ShareClientErrorKind.Cancelled, "request was cancelled");
        }
        catch (ShareClientException)
        {
            throw;
        }
        catch (Exception error)
        {
            // When the exception is an OperationCanceledException, TimedOut is chosen here
            // directly rather than through Describe.
            var failure = error is OperationCanceledException
                ? ShareTransportFailure.TimedOut
                : ShareTransportErrors.Describe(error);
            throw new ShareClientException(ShareClientErrorKind.Transport,
                failure.ToString(), transportFailure: failure, innerException: error);
        }
    }
}

/// <summary>An error raised by the share client, with what caused it.</summary>
public sealed class ShareClientException : Exception
{
    /// <summary>Create a client error.</summary>
    /// <param name="kind">Why the request failed.</param>
    /// <param name="message">A human-readable description.</param>
    /// <param name="transportFailure">The transport failure, when the kind is a transport error.</param>
    /// <param name="status">The HTTP status, when the kind is an HTTP error.</param>
    /// <param name="code">The service's error code, when it provided one.</param>
    /// <param name="innerException">The exception that caused this one, if any.</param>
    public ShareClientException(ShareClientErrorKind kind, string message,
        ShareTransportFailure transportFailure = ShareTransportFailure.Unknown,
        int status = 0, string? code = null,
        Exception? innerException = null) : base(message, innerException)
    {
        Kind = kind;
        TransportFailure = transportFailure;
        Status = status;
        Code = code;
    }

    /// <summary>Why the request failed.</summary>
    public ShareClientErrorKind Kind { get; }

    /// <summary>The transport failure, when the kind is a transport error.</summary>
    public ShareTransportFailure TransportFailure { get; }

    /// <summary>The HTTP status, when the kind is an HTTP error.</summary>
    public int Status { get; }

    /// <summary>The service's error code, when it provided one.</summary>
    public string? Code { get; }
}

/// <summary>Describes failures the socket, TLS and HTTP layers surface.</summary>
public static class ShareTransportErrors
{
    /// <summary>What a transport <paramref name="error"/> means.</summary>
    public static ShareTransportFailure Describe(Exception? error)
    {
        if (error is null)
            return ShareTransportFailure.Unknown;

        // Only the first inner exception is examined. An empty aggregate maps to Unknown.
        if (error is AggregateException aggregate)
            return Describe(aggregate.InnerExceptions.Count > 0 ? aggregate.InnerExceptions[0] : null);
        if (error is AuthenticationException)
            return ShareTransportFailure.SecureConnectionFailed;
        if (error is TimeoutException)
            return ShareTransportFailure.TimedOut;
        if (error is OperationCanceledException)
            return ShareTransportFailure.TimedOut;
        if (error is System.Net.Sockets.SocketException socket)
            return FromSocketError(socket.SocketErrorCode);
        // When an HttpRequestException has no cause, it is reported as CannotConnectToHost.
        // Otherwise its inner exception decides the failure.
        if (error is HttpRequestException request)
            return request.InnerException is null
                ? ShareTransportFailure.CannotConnectToHost : Describe(request.InnerException);
        if (error is System.IO.IOException)
            return ShareTransportFailure.NetworkConnectionLost;

        return ShareTransportFailure.Unknown;
    }

    /// <summary>What a socket error means.</summary>
    public static ShareTransportFailure FromSocketError(System.Net.Sockets.SocketError error) => error switch
    {
        System.Net.Sockets.SocketError.TimedOut => ShareTransportFailure.TimedOut,
        System.Net.Sockets.SocketError.HostNotFound => ShareTransportFailure.DnsLookupFailed,
        System.Net.Sockets.SocketError.HostUnreachable => ShareTransportFailure.CannotFindHost,
        System.Net.Sockets.SocketError.ConnectionRefused => ShareTransportFailure.CannotConnectToHost,
        System.Net.Sockets.SocketError.NetworkUnreachable
            or System.Net.Sockets.SocketError.NetworkDown
            or System.Net.Sockets.SocketError.NotConnected
            or System.Net.Sockets.SocketError.TryAgain => ShareTransportFailure.NotConnectedToInternet,
        System.Net.Sockets.SocketError.NetworkReset
            or System.Net.Sockets.SocketError.ConnectionReset
            or System.Net.Sockets.SocketError.ConnectionAborted
            or System.Net.Sockets.SocketError.Shutdown => ShareTransportFailure.NetworkConnectionLost,
        System.Net.Sockets.SocketError.AddressFamilyNotSupported
            or System.Net.Sockets.SocketError.AddressNotAvailable
            or System.Net.Sockets.SocketError.AddressAlreadyInUse
            or System.Net.Sockets.SocketError.WouldBlock
            or System.Net.Sockets.SocketError.Interrupted
            or System.Net.Sockets.SocketError.IOPending => ShareTransportFailure.CannotConnectToHost,
        _ => ShareTransportFailure.Unknown
    };

    /// <summary>The exception a transport failure reports, for callers to raise.</summary>
    public static Exception ToException(ShareTransportFailure failure) => failure switch
    {
        ShareTransportFailure.TimedOut => new TaskCanceledException("timeout", new TimeoutException()),
        ShareTransportFailure.NetworkConnectionLost =>
            new HttpRequestException("connection lost", new System.IO.IOException()),
        ShareTransportFailure.CannotConnectToHost =>
            new HttpRequestException("cannot connect", new System.Net.Sockets.SocketException(10061)),
        ShareTransportFailure.CannotFindHost =>
            new HttpRequestException("cannot find host", new System.Net.Sockets.SocketException(10065)),
        ShareTransportFailure.DnsLookupFailed =>
            new HttpRequestException("dns lookup failed", new System.Net.Sockets.SocketException(11001)),
        ShareTransportFailure.NotConnectedToInternet =>
            new HttpRequestException("offline", new System.Net.Sockets.SocketException(10051)),
        ShareTransportFailure.SecureConnectionFailed =>
            new AuthenticationException("tls"),
        _ => new HttpRequestException("transport failure")
    };
}
