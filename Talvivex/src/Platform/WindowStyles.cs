namespace Talvivex.Platform;

/// <summary>Window style bits, as long so WS_POPUP (the top bit of a 32-bit value) combines with the values GetWindowLongPtr returns.</summary>
public static class WindowStyles
{
    public const long WsCaption = 0x00C00000;
    public const long WsThickFrame = 0x00040000;
    public const long WsMinimizeBox = 0x00020000;
    public const long WsMaximizeBox = 0x00010000;
    public const long WsPopup = 0x80000000;
    public const long WsExToolWindow = 0x00000080;
}

/// <summary>Window messages the overlay handles.</summary>
public static class WindowMessages
{
    public const uint WmSetCursor = 0x0020;
}
