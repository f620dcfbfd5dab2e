namespace Talvivex.Pro;

/// <summary>The per-file upload ceilings for sharing.</summary>
public static class ShareUploadLimits
{
    /// <summary>The ceiling a free-tier share is held to, in megabytes.</summary>
    public static int FreeMaximumMB => 10;

    /// <summary>
    /// The ceiling a Pro share is held to, in megabytes.
    /// </summary>
    public static int ProMaximumMB => 50;

    /// <summary>The ceiling in effect for this plan, in megabytes.</summary>
    public static int MaximumMB(bool isPro) => isPro ? ProMaximumMB : FreeMaximumMB;
}
