using System.Text.Json;
using Talvivex.Utilities;

namespace Talvivex.Pro;

/// <summary>The last entitlement the server issued, kept so Pro survives being offline.</summary>
/// <remarks>
/// Entries are absent once expired rather than flagged, so <see cref="Load"/> cannot hand back a
/// stale "not Pro" and the reader only ever has to ask one question of what it gets back.
/// </remarks>
public sealed class ProEntitlementCache
{
    /// <summary>
    /// Matches the camelCase keys documented on CachedEntitlement; changing the policy orphans
    /// every existing cache file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly string _path;

    public ProEntitlementCache(string? path = null)
    {
        // Tests can pass their own path so they never touch the user's real cache.
        _path = path ?? AppPaths.ProEntitlementFile;
    }

    /// <summary>The cached entitlement, or <c>null</c> when there is none, it has expired, or it could not be read.</summary>
    public ProEntitlement? Load(DateTimeOffset? now = null)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var cached = JsonSerializer.Deserialize<CachedEntitlement>(File.ReadAllText(_path), Options);
            // A file that deserialises to null (the literal "null") or says not-Pro reads as no
            // entitlement, same as a missing file.
            if (cached is null || !cached.IsPro)
            {
                return null;
            }

            var moment = now ?? DateTimeOffset.UtcNow;
            // Expiry is exclusive: an entry expiring exactly at now is already gone. A null
            // ExpiresAt never expires.
            if (cached.ExpiresAt is { } expiresAt && expiresAt <= moment)
            {
                return null;
            }

            // Rebuilt fresh rather than returning the stored record, so only the three cached
            // fields reach the caller.
            return new ProEntitlement(true, cached.ExpiresAt, cached.ProductId);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A cache that cannot be read is no entitlement at all.
            return null;
        }
    }

    /// <summary>Caches a live entitlement; a non-Pro or dead one clears the cache instead.</summary>
    public void Save(ProEntitlement entitlement)
    {
        // Checked against the wall clock, not a caller's time, so an already-expired entitlement
        // is never written and a dead one erases any older live entry.
        if (!entitlement.IsPro || !entitlement.IsActiveAt(DateTimeOffset.UtcNow))
        {
            Clear();
            return;
        }

        try
        {
            // The directory may not exist on first run; WriteAllText would throw without it.
            AppPaths.EnsureDirectory(Path.GetDirectoryName(_path));
            // IsPro is written as true unconditionally, since the guard above already rejected
            // anything else.
            var cached = new CachedEntitlement(true, entitlement.ExpiresAt, entitlement.ProductId);
            File.WriteAllText(_path, JsonSerializer.Serialize(cached, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failing to cache only costs the offline grace, never correctness.
        }
    }

    /// <summary>Removes the cached entitlement, e.g. on sign-out.</summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: a leftover cache is still checked against its own expiry before it is used.
        }
    }

    /// <remarks>Stored with camelCase keys (<c>isPro</c>, <c>expiresAt</c>, <c>productId</c>).</remarks>
    private sealed record CachedEntitlement(bool IsPro, DateTimeOffset? ExpiresAt, string? ProductId);
}
