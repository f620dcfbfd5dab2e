/*
 * Immutable upload parameters: the installation ID, the app version, an optional lifetime in days,
 * and an optional proof with its kind.
 */
namespace Talvivex.Sharing;

public sealed class UploadOptions
{
    /// <summary>
    /// A null expiresInDays means no explicit lifetime; proof and proofKind default to null when no
    /// proof is sent.
    /// </summary>
    public UploadOptions(string installationId, string appVersion, int? expiresInDays, string? proof = null, string? proofKind = null)
    {
        InstallationId = installationId;
        AppVersion = appVersion;
        ExpiresInDays = expiresInDays;
        Proof = proof;
        ProofKind = proofKind;
    }

    public string InstallationId { get; }
    public string AppVersion { get; }
    public int? ExpiresInDays { get; }
    public string? Proof { get; }
    public string? ProofKind { get; }
}
