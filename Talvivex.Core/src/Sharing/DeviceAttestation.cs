namespace Talvivex.Sharing;

/// <summary>
/// A signed device challenge: the nonce, its signature and the public key that
/// verifies it.
/// </summary>
public sealed class DeviceAttestation
{
    public DeviceAttestation(string nonce, string signature, string publicKeyBase64)
    {
        Nonce = nonce;
        Signature = signature;
        PublicKeyBase64 = publicKeyBase64;
    }

    public string Nonce { get; }
    public string Signature { get; }
    public string PublicKeyBase64 { get; }
}
