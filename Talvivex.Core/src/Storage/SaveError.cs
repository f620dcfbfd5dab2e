namespace Talvivex.Storage;

/// <summary>
/// Why a capture could not be persisted.
/// </summary>
public enum SaveError
{
    /// <summary>The screenshot could not be encoded, or the target could not
    /// be written or read back as a decodable image.</summary>
    EncodingFailed
}
