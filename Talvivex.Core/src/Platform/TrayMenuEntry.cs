namespace Talvivex.Platform;

public sealed record TrayMenuEntry(
    TrayMenuItemKind Kind,
    TrayMenuId Id,
    string Label,
    bool Enabled = true,
    IReadOnlyList<TrayMenuEntry>? Children = null)
{
    /// <summary>The shared separator entry.</summary>
    public static TrayMenuEntry Separator { get; } = new(
        TrayMenuItemKind.Separator, TrayMenuId.None, string.Empty);

    /// <summary>True for a line between menu groups.</summary>
    public bool IsSeparator => Kind == TrayMenuItemKind.Separator;

    /// <summary>True for a submenu whose items live in <see cref="Children"/>.</summary>
    public bool IsSubmenu => Kind == TrayMenuItemKind.Submenu;

    /// <summary>
    /// Immediate children for a submenu; depth is the caller's concern.
    /// </summary>
    public IReadOnlyList<TrayMenuEntry> Items => Children ?? Array.Empty<TrayMenuEntry>();

    /// <summary>
    /// Command id for a displays-submenu item, which has no fixed id of
    /// its own. The offset keeps each display on a stable id.
    /// </summary>
    public TrayMenuId CommandIdFor(int displayIndex) =>
        TrayMenuId.DisplayBase + displayIndex;
}
