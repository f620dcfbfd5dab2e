namespace Talvivex.Platform;

/// <summary>
/// One available display for the tray menu's "Capture display" submenu.
/// </summary>
public sealed record TrayDisplayEntry(int Index, bool IsPrimary = false, string? Name = null)
{
    /// <summary>
    /// A missing or blank name falls back to the index, for example "Display 1".
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Name) ? $"Display {Index}" : Name;
}
