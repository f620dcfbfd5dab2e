using Talvivex.Generated;

namespace Talvivex.Pro;

/// <summary>The Microsoft Store identifiers of the Pro add-on, from the generated configuration.</summary>
public static class ProCatalog
{
    public const string StoreId = TalvivexConfig.Pro.StoreId;

    public const string InAppOfferToken = TalvivexConfig.Pro.InAppOfferToken;
}
