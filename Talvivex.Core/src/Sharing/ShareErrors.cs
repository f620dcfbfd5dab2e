namespace Talvivex.Sharing;

/// <summary>
/// Why a share client call failed.
/// </summary>
public enum ShareClientErrorKind
{
    /// <summary>
    /// Low-level client failures; these are mapped to the user-facing ShareErrorKind.
    /// </summary>
    InvalidUrl,
    BodyEncoding,
    Transport,
    Cancelled,
    Http,
    InvalidResponse,
}

/// <summary>
/// Why a share upload or delete could not finish.
/// </summary>
public enum ShareErrorKind
{
    DeviceNotRecognised,
    StoragePaused,
    Encoding,
    UploadFailed,
    TooLarge,
    NetworkUnavailable,
    ServiceUnavailable,
    InvalidResponse,
    ProofUnavailable,
    Cancelled,
}

/// <summary>
/// Client-side lifecycle of a share.
/// </summary>
public enum ShareStatus
{
    Uploaded,
    Deleting,
    Deleted,
    Failed,
    Expired,
}

/// <summary>
/// Detailed causes for a Transport failure.
/// </summary>
public enum ShareTransportFailure
{
    Unknown,
    TimedOut,
    NetworkConnectionLost,
    CannotConnectToHost,
    CannotFindHost,
    DnsLookupFailed,
    NotConnectedToInternet,
    SecureConnectionFailed,
}

/// <summary>
/// Connectivity signal consulted before touching the network.
/// </summary>
public interface IInternetReachabilityProvider
{
    bool HasInternetConnection { get; }
}
