/*
 * Mutable defaults: a fixed service base URL and no explicit share lifetime.
 */
namespace Talvivex.Sharing;

public sealed class ShareSettings : IShareSettings
{
    public Uri ApiBaseUrl { get; set; } = new("https://api.talvivex.example");
    public int? ShareExpirationDays { get; set; } = null;
}
