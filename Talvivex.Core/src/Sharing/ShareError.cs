namespace Talvivex.Sharing;

/// <summary>The user-facing way a share failed.</summary>
public sealed class ShareError : IEquatable<ShareError>
{
    /// <summary>
    /// The constructor is private so each kind pairs with its own description key through a factory
    /// method.
    /// </summary>
    private ShareError(ShareErrorKind kind, string descriptionKey, int status = 0,
        string? reason = null, int maximumMegabytes = 0)
    {
        Kind = kind;
        DescriptionKey = descriptionKey;
        Status = status;
        Reason = reason;
        MaximumMegabytes = maximumMegabytes;
    }

    /// <summary>How the share failed.</summary>
    public ShareErrorKind Kind { get; }

    /// <summary>The string-table key for the failure's description.</summary>
    public string DescriptionKey { get; }

    /// <summary>The HTTP status, for an upload the service refused.</summary>
    public int Status { get; }

    /// <summary>The service's reason for refusing, when it gave one.</summary>
    public string? Reason { get; }

    /// <summary>The upload's size limit in megabytes, for an upload that was too large.</summary>
    public int MaximumMegabytes { get; }

    /// <summary>The failure's human-readable description.</summary>
    public string ErrorDescription => Kind == ShareErrorKind.TooLarge
        ? ShareStrings.T(DescriptionKey, MaximumMegabytes)
        : ShareStrings.T(DescriptionKey);

    /// <summary>The failure's title, for a dialog that names it.</summary>
    public string AlertTitle => Kind switch
    {
        ShareErrorKind.TooLarge => ShareStrings.T("share.error.tooLarge.title", MaximumMegabytes),
        ShareErrorKind.ServiceUnavailable => ShareStrings.T("share.error.serviceUnavailable.title"),
        _ => ShareStrings.T("share.error.uploadFailed.title")
    };

    /// <summary>The service could not verify the device.</summary>
    public static ShareError DeviceNotRecognised() =>
        new(ShareErrorKind.DeviceNotRecognised, "share.error.deviceNotRecognised");

    /// <summary>The service has paused new uploads to free up space.</summary>
    public static ShareError StoragePaused() =>
        new(ShareErrorKind.StoragePaused, "share.error.storagePaused");

    /// <summary>The image could not be encoded for upload.</summary>
    public static ShareError Encoding() => new(ShareErrorKind.Encoding, "error.encode");

    /// <summary>The service refused the upload.</summary>
    /// <param name="status">The HTTP status.</param>
    /// <param name="reason">The service's reason, when it gave one.</param>
    public static ShareError UploadFailed(int status, string? reason = null) =>
        new(ShareErrorKind.UploadFailed, "share.error.uploadFailed", status, reason);

    /// <summary>The image exceeds the service's upload limit.</summary>
    /// <param name="maximumMegabytes">The limit in megabytes.</param>
    /// <param name="status">The HTTP status.</param>
    /// <param name="reason">The service's reason, when it gave one.</param>
    public static ShareError TooLarge(int maximumMegabytes, int status = 0, string? reason = null) =>
        new(ShareErrorKind.TooLarge, "share.error.tooLarge", status, reason, maximumMegabytes);

    /// <summary>The service could not be reached.</summary>
    public static ShareError NetworkUnavailable() =>
        new(ShareErrorKind.NetworkUnavailable, "share.error.network");

    /// <summary>The service is unavailable, but may recover.</summary>
    public static ShareError ServiceUnavailable() =>
        new(ShareErrorKind.ServiceUnavailable, "share.error.serviceUnavailable");

    /// <summary>The service answered, but not in a way that could be used.</summary>
    public static ShareError InvalidResponse() =>
        new(ShareErrorKind.InvalidResponse, "share.error.invalidResponse");

    /// <summary>The upload's proof could not be produced.</summary>
    public static ShareError ProofUnavailable() =>
        new(ShareErrorKind.ProofUnavailable, "share.error.proofUnavailable");

    /// <summary>The share was cancelled before it finished.</summary>
    public static ShareError Cancelled() => new(ShareErrorKind.Cancelled, "share.error.cancelled");

    /// <inheritdoc />
    public bool Equals(ShareError? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // DescriptionKey is not compared, since each kind has exactly one key. Reason uses ordinal
        // string equality.
        return Kind == other.Kind && Status == other.Status && Reason == other.Reason
            && MaximumMegabytes == other.MaximumMegabytes;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as ShareError);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(Kind, Status, Reason, MaximumMegabytes);

    /// <inheritdoc />
    public override string ToString() =>
        Reason is null ? $"{Kind}" : $"{Kind}({Status}, {Reason})";
}
