/*
 * Maps the three capture menu ids to the display text of their configured capture shortcuts in
 * settings. Every other tray id has no accelerator and gets null.
 */
using Talvivex.Settings;
using Talvivex.HotKeys;

namespace Talvivex.Platform;

public static class TrayMenuAccelerators
{
    public static string? For(TrayMenuId id, AppSettings settings) => id switch
    {
	        TrayMenuId.CaptureRegion => CaptureShortcutKinds.DisplayString(CaptureShortcutKind.Region, settings),
	        TrayMenuId.CaptureWindow => CaptureShortcutKinds.DisplayString(CaptureShortcutKind.Window, settings),
	        TrayMenuId.CaptureScreen => CaptureShortcutKinds.DisplayString(CaptureShortcutKind.Screen, settings),
	        _ => null
	    };
}
