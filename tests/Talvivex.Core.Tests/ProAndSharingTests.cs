/*
 * Checks Pro entitlement caching and expiry, the paywall price text, the persisted installation id
 * and the Result type's accessors. The cache and id tests write into a per-instance TempDirectory.
 */
using System.Globalization;
using Talvivex.Pro;
using Talvivex.Sharing;

namespace Talvivex.Core.Tests;

public sealed class ProAndSharingTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void ACachedEntitlementHoldsUntilItsExpiryAndNotAtIt()
    {
        var cache = new ProEntitlementCache(_temp.File("pro.json"));
        var expiry = DateTimeOffset.UtcNow.AddDays(30);
        var entitlement = new ProEntitlement(isPro: true, expiresAt: expiry, productId: ProCatalog.StoreId);
        cache.Save(entitlement);

        Assert.Equal(entitlement, cache.Load());
        Assert.True(entitlement.IsActiveAt(expiry.AddSeconds(-1)));
        Assert.False(entitlement.IsActiveAt(expiry));
        // Expiry is exclusive: the entitlement is active one second before the instant but not at
        // it, and Load given that instant returns nothing.
        Assert.Null(cache.Load(expiry));

        cache.Save(ProEntitlement.Free("cancelled"));
        // Saving a free entitlement leaves no cached Pro state to load.
        Assert.Null(cache.Load());
    }

    [Fact]
    public void ThePaywallPriceIsTheStoresElseTheConfiguredOneForTheLocale()
    {
        Assert.Equal("12,49 €", ProPricing.PriceLine("12,49 €", CultureInfo.GetCultureInfo("de-DE")));
        // A blank store price falls back to the configured one, so whitespace behaves like null.
        Assert.Equal("$9.99", ProPricing.PriceLine("  ", CultureInfo.GetCultureInfo("en-US")));
        var euro = ProPricing.PriceLine(null, CultureInfo.GetCultureInfo("de-DE"));
        Assert.Contains("9,99", euro);
        Assert.Contains("€", euro);
    }

    [Fact]
    public void TheInstallationIdIsMadeOnceAndKept()
    {
        var path = _temp.File(Path.Combine("support", "installation-id"));
        var first = new InstallationIdProvider(path).Current;

        Assert.True(Guid.TryParse(first, out _));
        Assert.Equal(first, new InstallationIdProvider(path).Current);

        // An unreadable id file gets a new id instead of its stored text.
        File.WriteAllText(path, "garbage");
        Assert.NotEqual(first, new InstallationIdProvider(path).Current);
    }

    [Fact]
    public void AResultGivesOnlyWhatItHolds()
    {
        var success = Result<int, string>.Success(3);
        var failure = Result<Unit, string>.Failure("offline");

        Assert.Equal(3, success.Value);
        Assert.True(failure.IsFailure);
        Assert.Equal("offline", failure.Error);
        // Reading Value from a failure throws instead of returning a default.
        Assert.Throws<InvalidOperationException>(() => failure.Value);
    }
}
