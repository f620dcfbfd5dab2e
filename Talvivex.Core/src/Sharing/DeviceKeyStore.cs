using System.Security.Cryptography;
using Talvivex.Utilities;

namespace Talvivex.Sharing;

/// <summary>
/// This device's signing key (ECDSA P-256), made on first use and kept in a file, so the share
/// service can tell uploads from this installation apart from replayed or forged ones.
/// </summary>
public sealed class DeviceKeyStore
{
    private readonly string _path;
    private readonly Lazy<ECDsa> _key;
    /// <summary>ECDsa instances are not safe for concurrent use, and uploads sign from background threads.</summary>
    private readonly object _lock = new();

    /// <param name="path">The file that keeps the private key (PKCS#8, base64).</param>
    public DeviceKeyStore(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        _path = path;
        _key = new Lazy<ECDsa>(LoadOrCreate);
    }

    /// <summary>The public key as base64 SubjectPublicKeyInfo, the form the server verifies with.</summary>
    public string PublicKeyBase64
    {
        get
        {
            lock (_lock)
            {
                return Convert.ToBase64String(_key.Value.ExportSubjectPublicKeyInfo());
            }
        }
    }

    /// <summary>Signs <paramref name="data"/> with SHA-256; the signature is IEEE P1363 (r then s, 64 bytes).</summary>
    public byte[] Sign(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        lock (_lock)
        {
            return _key.Value.SignData(data, HashAlgorithmName.SHA256);
        }
    }

    private ECDsa LoadOrCreate()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            if (File.Exists(_path))
            {
                key.ImportPkcs8PrivateKey(Convert.FromBase64String(File.ReadAllText(_path).Trim()), out _);
                return key;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or CryptographicException)
        {
            // An unreadable key is replaced by the fresh one below; the server verifies each
            // upload with the public key sent beside it, so a new key still works.
        }

        try
        {
            if (Path.GetDirectoryName(_path) is { Length: > 0 } directory)
                AppPaths.EnsureDirectory(directory);
            File.WriteAllText(_path, Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unsaved, the key still signs for this run.
        }
        return key;
    }
}

/// <summary>The device key store the share client signs with unless it is handed another.</summary>
public static class DeviceIdentity
{
    private static readonly Lazy<DeviceKeyStore> SharedInstance =
        new(() => new DeviceKeyStore(Path.Combine(AppPaths.ApplicationSupportDirectory, "device-key")));

    public static DeviceKeyStore Shared => SharedInstance.Value;
}
