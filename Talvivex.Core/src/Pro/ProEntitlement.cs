namespace Talvivex.Pro;

/// <summary>Whether Pro is held, until when and through which product; compared by value.</summary>
public sealed record ProEntitlement
{
    public ProEntitlement(bool isPro, DateTimeOffset? expiresAt, string? productId, string? unavailableReason = null)
    {
        IsPro = isPro;
        ExpiresAt = expiresAt;
        ProductId = productId;
        UnavailableReason = unavailableReason;
    }

    public bool IsPro { get; }

    /// <summary>Null for an entitlement that does not expire.</summary>
    public DateTimeOffset? ExpiresAt { get; }

    public string? ProductId { get; }

    /// <summary>Why Pro is not held, when something other than "never bought" stopped it ("cancelled", "network").</summary>
    public string? UnavailableReason { get; }

    /// <summary>No Pro, with an optional reason.</summary>
    public static ProEntitlement Free(string? unavailableReason = null) => new(false, null, null, unavailableReason);

    /// <summary>Expiry is exclusive, as in <see cref="ProEntitlementCache"/>: Pro that ends at <paramref name="moment"/> is already gone.</summary>
    public bool IsActiveAt(DateTimeOffset moment) => IsPro && (ExpiresAt is null || ExpiresAt > moment);
}
