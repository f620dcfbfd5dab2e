// Stand-in for the Talvivex web API: not the real service. What it keeps lives in memory only.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talvivex.Stubs.Api;

/// <summary>One stored share: the uploaded bytes, who uploaded them and until when they are served.</summary>
public sealed record StoredShare(string Id, string InstallationId, byte[] Data, string ContentType, DateTimeOffset ExpiresAt, string Url);

/// <summary>Everything the stand-in has received: nonces, shares, analytics batches and crash reports.</summary>
public sealed class ApiStore
{
    private readonly ConcurrentDictionary<string, (string InstallationId, bool Used)> _nonces = new();
    private readonly object _nonceLock = new();

    public ConcurrentDictionary<string, StoredShare> Shares { get; } = new();

    /// <summary>The share each Idempotency-Key produced, so a repeated upload answers the same share.</summary>
    public ConcurrentDictionary<string, string> SharesByIdempotencyKey { get; } = new();

    /// <summary>Idempotency keys whose upload is still being handled.</summary>
    public ConcurrentDictionary<string, byte> UploadsInProgress { get; } = new();

    /// <summary>Analytics events as received, one JSON object each.</summary>
    public ConcurrentQueue<JsonElement> Events { get; } = new();

    public ConcurrentQueue<JsonElement> Crashes { get; } = new();

    /// <summary>A fresh single-use nonce for <paramref name="installationId"/>.</summary>
    public string IssueNonce(string installationId)
    {
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _nonces[nonce] = (installationId, false);
        return nonce;
    }

    /// <summary>
    /// Null when the nonce was issued to this installation and not used before (it is used now);
    /// otherwise the error code to answer.
    /// </summary>
    public string? ConsumeNonce(string nonce, string installationId)
    {
        lock (_nonceLock)
        {
            if (!_nonces.TryGetValue(nonce, out var issued) || issued.InstallationId != installationId)
                return "device_nonce_unknown";
            if (issued.Used)
                return "device_nonce_reused";
            _nonces[nonce] = (installationId, true);
            return null;
        }
    }

    /// <summary>A short random share id of letters and digits.</summary>
    public static string NewShareId() =>
        RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 10);
}
