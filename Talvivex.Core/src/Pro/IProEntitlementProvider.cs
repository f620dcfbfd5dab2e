namespace Talvivex.Pro;

/// <summary>Where the app learns whether Pro is held, proves it to the Talvivex API, and buys or restores it.</summary>
public interface IProEntitlementProvider
{
    bool IsPro { get; }

    /// <summary>The store's own price line for Pro, or null when the store gave none.</summary>
    string? DisplayPrice { get; }

    /// <summary>A proof of the purchase for the API, or null when Pro is not held or no proof can be had.</summary>
    ValueTask<ProProof?> ProofAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);

    /// <summary>Runs the purchase and answers the entitlement that follows.</summary>
    ValueTask<ProEntitlement> PurchaseAsync(CancellationToken cancellationToken = default);

    /// <summary>Checks again for an earlier purchase and answers the entitlement found.</summary>
    ValueTask<ProEntitlement> RestoreAsync(CancellationToken cancellationToken = default);
}
