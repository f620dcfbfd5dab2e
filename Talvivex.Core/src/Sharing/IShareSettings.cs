namespace Talvivex.Sharing;

/// <summary>
/// Share settings: where the API lives and the expiry requested per upload.
/// </summary>
public interface IShareSettings
{
    /// <summary>
    /// A null ApiBaseUrl means sharing has no endpoint; a null expiry means no expiry is requested.
    /// </summary>
    Uri? ApiBaseUrl { get; }
    int? ShareExpirationDays { get; }
}
