/*
 * Uploads a captured image to the sharing service and deletes earlier shares, keeping the local
 * history in step and turning failures into ShareError values. A share reads the Pro flag once,
 * resolves a Pro proof when needed, clamps the requested lifetime, encodes a thumbnail, then
 * uploads and records the result. A delete marks the history entry as Deleting, calls the service,
 * and then either removes the entry or restores its earlier status. HTTP failures are sorted by
 * status and server error code, with the Pro-only rules applied just when the caller is Pro.
 */
using Talvivex.Imaging;
using Talvivex.Pro;

namespace Talvivex.Sharing;

public sealed class ShareService
{
    private readonly InstallationIdProvider _installationId;
    private readonly IInternetReachabilityProvider _reachability;
    private readonly IProEntitlementProvider _pro;

    public ShareService(
        IShareSettings settings,
        ShareHistoryStore history,
        Func<Uri, ShareClient>? clientFactory = null,
        IInternetReachabilityProvider? reachability = null,
        InstallationIdProvider? installationId = null,
        IProEntitlementProvider? pro = null)
    {
        // Settings and history are required; the other dependencies fall back to shared default
        // instances.
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        History = history ?? throw new ArgumentNullException(nameof(history));
        ClientFactory = clientFactory ?? ShareClient.DefaultClientFactory;
        _reachability = reachability ?? InternetReachability.Shared;
        _installationId = installationId ?? InstallationIdProvider.Shared;
        _pro = pro ?? FreeProEntitlementProvider.Instance;
    }

    public ShareHistoryStore History { get; }
    public IShareSettings Settings { get; }
    public Func<Uri, ShareClient> ClientFactory { get; }
    public IProEntitlementProvider Pro => _pro;

    /// <summary>
    /// Update with new release. Sent to the service with every upload.
    /// </summary>
    public static string AppVersion => "1.0.2";

    /// <summary>
    /// Read from the provider on each access rather than captured at construction.
    /// </summary>
    public string InstallationId => _installationId.Current;

    /// <summary>
    /// Encode the thumbnail from the decoded bitmap; send the original encoded bytes as the upload body.
    /// </summary>
    public async ValueTask<Result<ShareRecord, ShareError>> ShareAsync(
        Bitmap image,
        byte[] imageData,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(imageData);

        ShareAnalytics.TrackShareStarted();
        var client = ClientFactory(Settings.ApiBaseUrl);
        var installationId = _installationId.Current;
        // Read once and passed on, so proof lookup, expiration clamping and HTTP error mapping all
        // use the same tier even if the entitlement changes mid-share.
        var isPro = _pro.IsPro;
        var proof = await ResolveProofAsync(isPro, cancellationToken).ConfigureAwait(false);
        // A Pro user without a proof is stopped before anything is encoded or uploaded.
        if (isPro && proof is null)
            return Result<ShareRecord, ShareError>.Failure(ShareError.ProofUnavailable());
        var expiration = ShareRetentionPolicy.NormalizedExpirationDays(Settings.ShareExpirationDays, isPro);
        // Thumbnail encoding runs on the thread pool; cancellation here or during proof lookup
        // surfaces as an exception, because only UploadAsync turns cancellation into a result.
        var thumbnail = await Task.Run(() => ShareThumbnail.Encode(image), cancellationToken).ConfigureAwait(false);
        return await UploadAsync(client, imageData, installationId, expiration, proof, thumbnail, isPro, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Alias for <see cref="ShareAsync"/>.
    /// </summary>
    public ValueTask<Result<ShareRecord, ShareError>> SharePngAsync(
        Bitmap image,
        byte[] pngData,
        CancellationToken cancellationToken = default)
        => ShareAsync(image, pngData, cancellationToken);

    public async ValueTask<Result<Unit, ShareError>> DeleteAsync(
        ShareRecord record,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        var previousStatus = record.Status;
        // Working on a copy leaves the caller's record untouched; history holds the copy while the
        // delete is in flight.
        var working = Clone(record);
        working.Status = ShareStatus.Deleting;
        History.Update(working);
        var client = ClientFactory(Settings.ApiBaseUrl);
        try
        {
            var proof = await ResolveProofAsync(_pro.IsPro, cancellationToken).ConfigureAwait(false);
            // Proof lookup sits inside the try, so its cancellation is handled the same way as the
            // delete's own.
            await client.DeleteAsync(record.Id, _installationId.Current, cancellationToken, proof?.Value, proof?.Kind)
                .ConfigureAwait(false);
        }
        catch (ShareClientException error)
        {
            // Each failure path puts the prior status back into history before returning.
            working.Status = previousStatus;
            History.Update(working);
            return Result<Unit, ShareError>.Failure(Map(error));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this call's token was cancelled; any other
            // OperationCanceledException, such as a timeout, falls to the general branch below.
            working.Status = previousStatus;
            History.Update(working);
            return Result<Unit, ShareError>.Failure(ShareError.Cancelled());
        }
        catch (Exception transportError)
        {
            working.Status = previousStatus;
            History.Update(working);
            return Result<Unit, ShareError>.Failure(
                UnreachableServiceFailure(ShareTransportErrors.Describe(transportError)));
        }
        // The entry is removed only after the service has accepted the delete.
        History.Remove(record.Id);
        return Result<Unit, ShareError>.Success(Unit.Value);
    }

    public ShareError Map(ShareClientException error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Http errors here read the Pro flag at mapping time; unknown kinds are treated as an
        // invalid response.
        return error.Kind switch
        {
            ShareClientErrorKind.BodyEncoding => ShareError.Encoding(),
            ShareClientErrorKind.InvalidUrl => ShareError.InvalidResponse(),
            ShareClientErrorKind.InvalidResponse => ShareError.InvalidResponse(),
            ShareClientErrorKind.Cancelled => ShareError.Cancelled(),
            ShareClientErrorKind.Transport => UnreachableServiceFailure(error.TransportFailure),
            ShareClientErrorKind.Http => MapHttp(error),
            _ => ShareError.InvalidResponse(),
        };
    }

    public ShareError UnreachableServiceFailure(ShareTransportFailure? failure = null)
    {
        // An explicit not-connected failure or a missing internet connection means the network is
        // down; otherwise the service itself is reported as unavailable.
        if (failure == ShareTransportFailure.NotConnectedToInternet || !_reachability.HasInternetConnection)
            return ShareError.NetworkUnavailable();
        return ShareError.ServiceUnavailable();
    }

    public static DateTimeOffset? ParseIso8601(string? value) => ShareJson.ParseIso8601(value);

    /// <summary>
    /// Free users get null without any call; a non-cancellation failure also returns null, leaving
    /// the caller to decide whether a missing proof matters.
    /// </summary>
    private async ValueTask<ProProof?> ResolveProofAsync(bool isPro, CancellationToken cancellationToken)
    {
        if (!isPro)
            return null;
        try
        {
            return await _pro.ProofAsync(false, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    private async ValueTask<Result<ShareRecord, ShareError>> UploadAsync(
        ShareClient client,
        byte[] imageData,
        string installationId,
        int? expiration,
        ProProof? proof,
        byte[]? thumbnail,
        bool isPro,
        CancellationToken cancellationToken)
    {
        try
        {
            var response = await client.UploadAsync(imageData, installationId, AppVersion, expiration, cancellationToken, proof?.Value, proof?.Kind)
                .ConfigureAwait(false);
            // An unparseable expiry rejects the whole response, and nothing is added to history.
            if (ParseIso8601(response.ExpiresAt) is not { } expiresAt)
                return Result<ShareRecord, ShareError>.Failure(ShareError.InvalidResponse());
            // CreatedAt comes from the local clock, while the expiry comes from the server.
            var record = new ShareRecord(
                id: response.Id,
                url: response.Url,
                createdAt: DateTimeOffset.UtcNow,
                expiresAt: expiresAt,
                status: ShareStatus.Uploaded,
                thumbnailData: thumbnail);
            History.Add(record);
            return Result<ShareRecord, ShareError>.Success(record);
        }
        catch (ShareClientException error)
        {
            // Http errors use the Pro flag captured when the share began instead of reading it
            // again.
            return Result<ShareRecord, ShareError>.Failure(
                error.Kind == ShareClientErrorKind.Http ? MapHttp(error, isPro) : Map(error));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Result<ShareRecord, ShareError>.Failure(ShareError.Cancelled());
        }
        catch (Exception transportError)
        {
            return Result<ShareRecord, ShareError>.Failure(
                UnreachableServiceFailure(ShareTransportErrors.Describe(transportError)));
        }
    }

    private ShareError MapHttp(ShareClientException error, bool? isPro = null)
    {
        // Checks run in priority order: device_ codes win over everything, then the Pro-only 403
        // and proof codes, then size, storage and gateway errors, and finally a generic failure. A
        // free user's 403 with no code therefore becomes UploadFailed(403, null), while a Pro
        // user's 403 becomes ProofUnavailable.
        var paid = isPro ?? _pro.IsPro;
        var code = error.Code;
        if (code is not null && code.StartsWith("device_", StringComparison.Ordinal))
            return ShareError.DeviceNotRecognised();
        if (paid && (error.Status == 403 || code is "pro_required" or "proof_reused" or "entitlement_verification_unavailable"))
            return ShareError.ProofUnavailable();
        // The reported size limit follows the tier used for this mapping.
        if (error.Status == 413 || code == "payload_too_large")
            return ShareError.TooLarge(ShareUploadLimits.MaximumMB(paid), error.Status, code);
        if (error.Status == 503 || code == "storage_unavailable")
            return ShareError.StoragePaused();
        if (error.Status is 502 or 504)
            return ShareError.ServiceUnavailable();
        return ShareError.UploadFailed(error.Status, code);
    }

    /// <summary>
    /// The thumbnail array is shared with the source record, not copied.
    /// </summary>
    private static ShareRecord Clone(ShareRecord record)
        => new(record.Id, record.Url, record.CreatedAt, record.ExpiresAt, record.Status, record.ThumbnailData, record.ErrorMessage);
}
