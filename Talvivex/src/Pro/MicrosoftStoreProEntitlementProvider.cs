/*
 * Tracks whether Pro is held through Microsoft Store licensing and hands out short-lived purchase
 * proofs. The constructor seeds the entitlement from the local cache. RefreshAsync reads the app
 * license, passes the result through Apply, which updates the cache, drops the proof when Pro is
 * gone and raises Changed, and then loads the price. ProofAsync reuses a fresh proof or asks the
 * proof client for a ticket and exchanges it with the Store for a purchase id. PurchaseAsync and
 * RestoreAsync make their Store call first and then run a forced refresh.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.Services.Store;

namespace Talvivex.Pro;

/// <summary>Queries Microsoft Store licensing and asks Talvivex's server for the signed Pro proof.</summary>
public sealed class MicrosoftStoreProEntitlementProvider : IProEntitlementProvider
{
    /// <summary>
    /// Upper bound on how long a proof is reused. A ticket expiry that falls earlier shortens it.
    /// </summary>
    private static readonly TimeSpan ProofLifetime = TimeSpan.FromMinutes(10);
    private readonly Func<Uri> _baseUrl;
    private readonly Func<string> _installationId;
    private readonly MicrosoftStoreProofClient _proofClient;
    private readonly ProEntitlementCache _cache;
    /// <summary>
    /// Serializes RefreshAsync and the fetch path of ProofAsync. PurchaseAsync and RestoreAsync
    /// never take it themselves, because they end in RefreshAsync and SemaphoreSlim is not
    /// reentrant.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ProEntitlement _current;
    private ProProof? _proof;
    /// <summary>
    /// Left at default whenever there is no proof, so a freshness check against the current time
    /// fails.
    /// </summary>
    private DateTimeOffset _proofExpiresAt;
    private string? _displayPrice;
    private bool _hasProduct;

    /// <summary>Creates a provider backed by the actual Microsoft Store context.</summary>
    public MicrosoftStoreProEntitlementProvider(
        Func<Uri> baseUrl,
        Func<string> installationId,
        MicrosoftStoreProofClient? proofClient = null,
        ProEntitlementCache? cache = null)
    {
        _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
        _installationId = installationId ?? throw new ArgumentNullException(nameof(installationId));
        _proofClient = proofClient ?? new MicrosoftStoreProofClient();
        _cache = cache ?? new ProEntitlementCache();
        // Falls back to the cached entitlement so that IsPro reflects the last confirmed state
        // before any Store call finishes.
        _current = _cache.Load() ?? ProEntitlement.Free();
    }

    /// <summary>Raised when entitlement or product metadata changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Current confirmed entitlement.</summary>
    public ProEntitlement Current => _current;

    /// <summary>Whether Pro is currently held.</summary>
    public bool IsPro => _current.IsActiveAt(DateTimeOffset.UtcNow);

    /// <summary>Current signed proof when Pro is held.</summary>
    public ProProof? Proof => IsPro ? _proof : null;

    /// <summary>Localized price for the configured Pro product, when available.</summary>
    public string? DisplayPrice => _displayPrice;

    /// <summary>Whether the durable Pro product was available from Store.</summary>
    public bool HasProduct => _hasProduct;

    /// <summary>Confirms current entitlement and refreshes product metadata.</summary>
    public async ValueTask<ProEntitlement> RefreshAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The order matters: the license is applied before the product metadata loads, so
            // listeners fired by Apply already see the new entitlement.
            var license = await ReadLicenseAsync().ConfigureAwait(false);
            Apply(license);
            await LoadProductAsync().ConfigureAwait(false);
            return _current;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Fetches a Store ticket from Talvivex's entitlement endpoint and returns the resulting purchase proof.</summary>
    public async ValueTask<ProProof?> ProofAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // Free users get no proof, and this check runs before the gate so they never wait on it.
        if (!IsPro) return null;
        if (!forceRefresh && _proof is not null && _proofExpiresAt > DateTimeOffset.UtcNow) return _proof;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate because a caller queued ahead may have fetched a proof
            // while this one waited.
            if (!forceRefresh && _proof is not null && _proofExpiresAt > DateTimeOffset.UtcNow) return _proof;
            var ticket = await _proofClient
                .GetTicketAsync(_baseUrl(), _installationId(), cancellationToken)
                .ConfigureAwait(false);
            // The ticket from Talvivex's server is exchanged with the Store for a purchase id,
            // which becomes the proof.
            var purchaseId = await StoreContext.GetDefault()
                .GetCustomerPurchaseIdAsync(ticket.Ticket, ticket.PublisherUserId)
                .AsTask(cancellationToken)
                .ConfigureAwait(false);
            // An empty purchase id yields null without storing a new proof.
            if (string.IsNullOrWhiteSpace(purchaseId)) return null;
            _proof = new ProProof("microsoft", purchaseId);
            // With a ticket expiring in 4 minutes the proof expires then. With one expiring in 30
            // minutes, or with no expiry, it expires 10 minutes from now.
            _proofExpiresAt = ticket.ExpiresAt is { } expiresAt
                && expiresAt < DateTimeOffset.UtcNow.Add(ProofLifetime)
                ? expiresAt
                : DateTimeOffset.UtcNow.Add(ProofLifetime);
            return _proof;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation, whether from the ticket request or the Store
            // exchange, discards the cached proof. Cancellation propagates to the caller instead.
            _proof = null;
            _proofExpiresAt = default;
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Starts Microsoft Store purchase UI and refreshes on completion.</summary>
    public async ValueTask<ProEntitlement> PurchaseAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await StoreContext.GetDefault()
                .RequestPurchaseAsync(ProCatalog.StoreId)
                .AsTask(cancellationToken)
                .ConfigureAwait(false);
            // AlreadyPurchased and Succeeded leave the switch and reach the forced refresh below.
            // Every other status records a free entitlement with a reason and does not read the
            // license.
            switch (result.Status)
            {
                case StorePurchaseStatus.AlreadyPurchased:
                case StorePurchaseStatus.Succeeded:
                    break;
                case StorePurchaseStatus.NotPurchased:
                    Apply(ProEntitlement.Free("cancelled"));
                    return _current;
                case StorePurchaseStatus.NetworkError:
                    Apply(ProEntitlement.Free("network"));
                    return _current;
                default:
                    Apply(ProEntitlement.Free("failed"));
                    return _current;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failure that throws, other than cancellation, is recorded the same way as an
            // unrecognized purchase status.
            Apply(ProEntitlement.Free("failed"));
            return _current;
        }
        // The purchase result alone does not grant Pro; the license read inside RefreshAsync
        // decides it.
        return await RefreshAsync(forceRefresh: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Refreshes Store licensing and entitlement metadata after the user requests a restore check.</summary>
    public async ValueTask<ProEntitlement> RestoreAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var owned = await StoreContext.GetDefault()
                .GetUserCollectionAsync([ProCatalog.StoreId])
                .AsTask(cancellationToken)
                .ConfigureAwait(false);
            // This can only set HasProduct to true. Errors are swallowed so that the refresh still
            // runs.
            if (owned.Products.Count > 0) _hasProduct = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
        return await RefreshAsync(forceRefresh: true, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask<ProEntitlement> ReadLicenseAsync()
    {
        try
        {
            var license = await StoreContext.GetDefault().GetAppLicenseAsync().AsTask().ConfigureAwait(false);
            foreach (var mapping in license.AddOnLicenses.Values)
            {
                // The first matching add-on whose expiration is still in the future wins. An
                // add-on that expired a second ago is skipped, and if none remain the result is
                // free.
                if (!Matches(mapping) || mapping.ExpirationDate <= DateTimeOffset.UtcNow) continue;
                return new ProEntitlement(
                    isPro: true,
                    expiresAt: mapping.ExpirationDate,
                    productId: ProCatalog.StoreId,
                    unavailableReason: null);
            }
            return ProEntitlement.Free();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // When the Store cannot be read, the cached Pro state survives. With no cache, the
            // result is free and carries the exception message as its reason.
            return _cache.Load() ?? ProEntitlement.Free(exception.Message);
        }
    }

    private async ValueTask LoadProductAsync()
    {
        try
        {
            var products = await StoreContext.GetDefault()
                .GetStoreProductsAsync(["Durable"], [ProCatalog.StoreId])
                .AsTask()
                .ConfigureAwait(false);
            // An empty result leaves the previous price and HasProduct unchanged. Only the first
            // returned product is used.
            if (products.Products.Count == 0) return;
            var product = products.Products.Values.First();
            _hasProduct = true;
            _displayPrice = product.Price.FormattedPrice;
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
    }

    /// <summary>
    /// A license counts as Pro if either the offer token or the SKU store id matches, compared
    /// case-insensitively.
    /// </summary>
    private static bool Matches(StoreLicense license) =>
        string.Equals(license.InAppOfferToken, ProCatalog.InAppOfferToken, StringComparison.OrdinalIgnoreCase)
        || string.Equals(license.SkuStoreId, ProCatalog.StoreId, StringComparison.OrdinalIgnoreCase);

    private void Apply(ProEntitlement entitlement)
    {
        var previous = _current;
        _current = entitlement;
        // Losing Pro clears the cache and the proof together, so a stale proof cannot be handed
        // out later.
        if (entitlement.IsPro) _cache.Save(entitlement);
        else
        {
            _cache.Clear();
            _proof = null;
            _proofExpiresAt = default;
        }
        // Listeners hear only about real changes, judged by ProEntitlement.Equals, so repeated
        // refreshes that give the same result stay silent.
        if (!previous.Equals(_current)) Changed?.Invoke(this, EventArgs.Empty);
    }
}
