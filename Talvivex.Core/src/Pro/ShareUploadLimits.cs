using Talvivex.Generated;

namespace Talvivex.Pro;

/// <summary>The per-file upload ceilings for sharing.</summary>
public static class ShareUploadLimits
{
    /// <summary>The ceiling a free-tier share is held to, in megabytes.</summary>
    public static int FreeMaximumMB => TalvivexConfig.Sharing.FreeUploadLimitMB;

    /// <summary>
    /// The ceiling a Pro share is held to, in megabytes.
    /// </summary>
    public static int ProMaximumMB => TalvivexConfig.Sharing.ProUploadLimitMB;

    /// <summary>The ceiling in effect for this plan, in megabytes.</summary>
    public static int MaximumMB(bool isPro) => isPro ? ProMaximumMB : FreeMaximumMB;
}
