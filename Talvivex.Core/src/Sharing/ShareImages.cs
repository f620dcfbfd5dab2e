namespace Talvivex.Sharing;

/// <summary>
/// Image-format sniffing for the share pipeline: decides whether <c>image/jpeg</c>
/// or <c>image/png</c> goes on the multipart part.
/// </summary>
public static class ShareImages
{
    /// <summary>
    /// This is the fixed 8-byte signature that opens every PNG file.
    /// </summary>
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>True when <paramref name="data"/> begins with the 8-byte PNG signature.</summary>
    public static bool HasPngSignature(ReadOnlySpan<byte> data) =>
        data.Length >= PngSignature.Length &&
        data[..PngSignature.Length].SequenceEqual(PngSignature);
}
