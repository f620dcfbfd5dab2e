namespace Talvivex.Pro;

/// <summary>The provider where no store is present: never Pro, and purchase and restore answer free.</summary>
public sealed class FreeProEntitlementProvider : IProEntitlementProvider
{
    public static FreeProEntitlementProvider Instance { get; } = new();

    /// <summary>
    /// The private constructor makes Instance the only object, and the class holds no state.
    /// </summary>
    private FreeProEntitlementProvider()
    {
    }

    public bool IsPro => false;

    public string? DisplayPrice => null;

    /// <summary>
    /// The proof is always null; forceRefresh and the token are ignored.
    /// </summary>
    public ValueTask<ProProof?> ProofAsync(bool forceRefresh = false, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult<ProProof?>(null);

    /// <summary>
    /// Purchase and restore complete at once with Free and no UnavailableReason, and they never
    /// throw.
    /// </summary>
    public ValueTask<ProEntitlement> PurchaseAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(ProEntitlement.Free());

    public ValueTask<ProEntitlement> RestoreAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(ProEntitlement.Free());
}
