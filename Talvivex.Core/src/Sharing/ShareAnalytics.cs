namespace Talvivex.Sharing;

/// <summary>
/// Opt-in hook: wire ShareStarted to analytics from the UI layer if desired.
/// </summary>
public static class ShareAnalytics
{
    /// <summary>
    /// Both hooks are optional; null means tracking does nothing.
    /// </summary>
    public static Action? ShareStarted { get; set; }
    public static Action? ShareLinkCopied { get; set; }

    public static void TrackShareStarted() => ShareStarted?.Invoke();
    public static void TrackShareLinkCopied() => ShareLinkCopied?.Invoke();
}
