using System.Drawing;
using System.Globalization;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Talvivex.Editor;
using Talvivex.Platform;
using Color = Windows.UI.Color;

namespace Talvivex.Capture;

/// <summary>
/// The capture overlay's chrome, drawn with Win2D in physical pixels of the display (the session's
/// transform turns them into DIPs). Sizes of the chrome itself are given at scale 1 and multiplied
/// by <c>chromeScale</c>, so they look the same on every display.
/// </summary>
public static class OverlayDrawing
{
    private static readonly Color Dim = Color.FromArgb(0x73, 0x00, 0x00, 0x00);
    private static readonly Color BadgeFill = Color.FromArgb(0xD9, 0x1C, 0x1C, 0x1E);
    private static readonly Color White = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
    private const float HandleSize = 7f;
    private const float BorderWidth = 1.5f;
    private const float BadgeFontSize = 12f;
    private const float BadgePadding = 6f;
    private const float BadgeGap = 8f;

    /// <summary>The frame captured when the overlay opened, pixel for pixel.</summary>
    public static void DrawFrozenScreen(CanvasDrawingSession session, CanvasBitmap bitmap, float width, float height)
    {
        var area = new RectangleF(0, 0, width, height).ToRect();
        session.DrawImage(bitmap, area, area, 1f, CanvasImageInterpolation.NearestNeighbor);
    }

    public static void DrawFullDim(CanvasDrawingSession session, float width, float height) =>
        session.FillRectangle(new RectangleF(0, 0, width, height).ToRect(), Dim);

    /// <summary>Dims everything but <paramref name="selection"/>: the bands above and below it, then the two beside it.</summary>
    public static void DrawDim(CanvasDrawingSession session, RectangleF selection, float width, float height)
    {
        var clear = RectangleF.Intersect(selection, new RectangleF(0, 0, width, height));
        if (clear.IsEmpty)
        {
            DrawFullDim(session, width, height);
            return;
        }
        Fill(session, RectangleF.FromLTRB(0, 0, width, clear.Top));
        Fill(session, RectangleF.FromLTRB(0, clear.Bottom, width, height));
        Fill(session, RectangleF.FromLTRB(0, clear.Top, clear.Left, clear.Bottom));
        Fill(session, RectangleF.FromLTRB(clear.Right, clear.Top, width, clear.Bottom));
    }

    public static void DrawSelectionBorder(CanvasDrawingSession session, RectangleF selection, float chromeScale) =>
        session.DrawRectangle(selection.ToRect(), EditorTheme.Accent, BorderWidth * chromeScale);

    /// <summary>White squares with an accent outline on the corners and edge middles.</summary>
    public static void DrawHandles(CanvasDrawingSession session, RectangleF selection, float chromeScale)
    {
        var size = HandleSize * chromeScale;
        foreach (var handle in Enum.GetValues<SelectionHandle>())
        {
            var centre = SelectionHandleMath.Location(handle, selection);
            var square = new RectangleF(centre.X - size / 2, centre.Y - size / 2, size, size).ToRect();
            session.FillRectangle(square, White);
            session.DrawRectangle(square, EditorTheme.Accent, BorderWidth * chromeScale);
        }
    }

    /// <summary>The selection's size as the badge shows it, in physical pixels: "1280 × 720".</summary>
    public static string FormatDimensions(RectangleF selection) => string.Format(
        CultureInfo.InvariantCulture, "{0} \u00D7 {1}", (int)Math.Round(selection.Width), (int)Math.Round(selection.Height));

    /// <summary>A badge with <paramref name="text"/> just above the selection's top-left corner, or inside it when there is no room above.</summary>
    public static void DrawDimensionBadge(CanvasDrawingSession session, RectangleF selection, string text, float chromeScale) =>
        DrawBadge(session, text, new PointF(selection.Left, selection.Top), chromeScale);

    /// <summary>Window capture's hover state: the window outlined and clear, the rest dimmed, the window's title in a badge.</summary>
    public static void DrawBadgeForWindow(CanvasDrawingSession session, RectangleF bounds, RectangleF window, string title, float chromeScale)
    {
        DrawDim(session, window, bounds.Width, bounds.Height);
        DrawSelectionBorder(session, window, chromeScale);
        DrawBadge(session, string.IsNullOrEmpty(title) ? FormatDimensions(window) : title, new PointF(window.Left, window.Top), chromeScale);
    }

    private static void Fill(CanvasDrawingSession session, RectangleF rect)
    {
        if (rect.Width > 0 && rect.Height > 0) session.FillRectangle(rect.ToRect(), Dim);
    }

    private static void DrawBadge(CanvasDrawingSession session, string text, PointF anchor, float chromeScale)
    {
        using var format = new CanvasTextFormat
        {
            FontFamily = "Segoe UI",
            FontSize = BadgeFontSize * chromeScale,
            WordWrapping = CanvasWordWrapping.NoWrap,
            VerticalAlignment = CanvasVerticalAlignment.Top,
        };
        // The layout box only has to be wide enough; the badge takes the width the text needs.
        using var layout = new CanvasTextLayout(session, text, format, 8192, 8192);
        var padding = BadgePadding * chromeScale;
        var width = (float)layout.LayoutBounds.Width + padding * 2;
        var height = (float)layout.LayoutBounds.Height + padding;
        var top = anchor.Y - height - BadgeGap * chromeScale;
        if (top < 0) top = anchor.Y + BadgeGap * chromeScale;
        var badge = new RectangleF(anchor.X, top, width, height);
        session.FillRoundedRectangle(badge.ToRect(), 4 * chromeScale, 4 * chromeScale, BadgeFill);
        session.DrawTextLayout(layout, badge.X + padding, badge.Y + padding / 2, White);
    }
}
