using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Talvivex.Annotations;
using Talvivex.Imaging;
using Talvivex.Platform;
using System;
using System.Collections.Generic;
using System.Drawing;
using Bitmap = Talvivex.Imaging.Bitmap;

namespace Talvivex.Editor;

/// <summary>Win2D implementation of <see cref="IAnnotationDrawingContext"/>. Wraps a <see cref="CanvasDrawingSession"/> with stroke, fill and line width state that can be saved and restored.</summary>
public sealed class Win2dAnnotationDrawingContext : IAnnotationDrawingContext {
    private readonly CanvasDrawingSession _session;
    private readonly Stack<(Windows.UI.Color Stroke, Windows.UI.Color Fill, float LineWidth)> _states = new();

    /// <summary>
    /// Stroke and fill both start as the same opaque red until a caller sets them.
    /// </summary>
    private Windows.UI.Color _stroke = Windows.UI.Color.FromArgb(255, 255, 59, 48);
    private Windows.UI.Color _fill = Windows.UI.Color.FromArgb(255, 255, 59, 48);
    private float _lineWidth = 1;

    public Win2dAnnotationDrawingContext(CanvasDrawingSession session) { _session = session; }

    /// <summary>Converts a rendered <see cref="Bitmap"/> to a <see cref="CanvasBitmap"/> for drawing. When unset or returning null, <see cref="ToCanvasBitmap"/> is used for a one-off conversion that is disposed after drawing.</summary>
    public Func<Bitmap, CanvasBitmap?>? BitmapProvider { get; init; }

    public void PushState() => _states.Push((_stroke, _fill, _lineWidth));
    /// <summary>
    /// Popping with nothing saved does nothing, so unbalanced calls leave the current state
    /// unchanged.
    /// </summary>
    public void PopState() { if (_states.Count > 0) (_stroke, _fill, _lineWidth) = _states.Pop(); }

    public void SetStrokeColor(AnnotationColorValue color) => _stroke = ToColor(color);
    public void SetFillColor(AnnotationColorValue color) => _fill = ToColor(color);
    /// <summary>
    /// Widths under 1 are raised to 1; a zero or negative width would draw nothing.
    /// </summary>
    public void SetLineWidth(double width) => _lineWidth = (float)Math.Max(1, width);

    public void DrawLine(PointF start, PointF end) => _session.DrawLine(start.X, start.Y, end.X, end.Y, _stroke, _lineWidth);

    public void DrawPolyline(IReadOnlyList<PointF> points, bool close) {
        // Fewer than two points cannot form a segment, so nothing is drawn.
        if (points.Count < 2) return;
        using var builder = new CanvasPathBuilder(_session);
        builder.BeginFigure(points[0].X, points[0].Y);
        for (var i = 1; i < points.Count; i++) builder.AddLine(points[i].X, points[i].Y);
        builder.EndFigure(close ? CanvasFigureLoop.Closed : CanvasFigureLoop.Open);
        using var geometry = CanvasGeometry.CreatePath(builder);
        _session.DrawGeometry(geometry, _stroke, _lineWidth);
    }

    public void DrawRectangle(RectangleF rect, double cornerRadius) {
        var r = rect.ToRect();
        // A zero or negative radius draws square corners.
        if (cornerRadius <= 0) _session.DrawRectangle(r, _stroke, _lineWidth);
        else { var radius = (float)cornerRadius; _session.DrawRoundedRectangle(r, radius, radius, _stroke, _lineWidth); }
    }

    /// <summary>
    /// Win2D takes a centre and radii: a 100x40 rect at (10,20) becomes centre (60,40), radii 50
    /// and 20.
    /// </summary>
    public void DrawEllipse(RectangleF rect) => _session.DrawEllipse(rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.Width / 2, rect.Height / 2, _stroke, _lineWidth);
    public void FillRectangle(RectangleF rect) => _session.FillRectangle(rect.ToRect(), _fill);

    public void DrawImage(Bitmap image, RectangleF destination, bool highQuality) {
        CanvasBitmap? owned = null;
        // Only a bitmap created here is disposed; one from BitmapProvider stays owned by the
        // provider.
        var canvasBitmap = BitmapProvider?.Invoke(image) ?? (owned = ToCanvasBitmap(_session, image));
        try {
            // An empty image converts to null and is skipped.
            if (canvasBitmap == null) return;
            // Explicit source rect; nearest-neighbour scaling unless high quality is requested.
            _session.DrawImage(canvasBitmap, destination.ToRect(), new Windows.Foundation.Rect(0, 0, image.Width, image.Height), opacity: 1,
                interpolation: highQuality ? CanvasImageInterpolation.HighQualityCubic : CanvasImageInterpolation.NearestNeighbor);
        }
        finally { owned?.Dispose(); }
    }

    /// <summary>Draws single-line text top-aligned at the baseline Y minus the font's ascent, so the baseline lands on the given point.</summary>
    public void DrawText(string text, PointF baseline, double fontSize, AnnotationColorValue color) {
        if (string.IsNullOrEmpty(text)) return;
        using var format = new CanvasTextFormat {
            FontFamily = "Segoe UI",
            FontSize = (float)fontSize,
            WordWrapping = CanvasWordWrapping.NoWrap,
            VerticalAlignment = CanvasVerticalAlignment.Top
        };
        var ascent = TextMetrics.Ascent(fontSize);
        // Shifts up by the ascent so the baseline lands on the given point: with a 16-unit ascent
        // and baseline Y 100, the text box top is 84.
        _session.DrawText(text, baseline.X, baseline.Y - (float)ascent, ToColor(color), format);
    }

    /// <summary>Converts a rendered <see cref="Bitmap"/> to a <see cref="CanvasBitmap"/> from the bitmap's top-down BGRA bytes. Returns null for an empty bitmap.</summary>
    internal static CanvasBitmap? ToCanvasBitmap(ICanvasResourceCreator resourceCreator, Bitmap image) {
        if (image.Width <= 0 || image.Height <= 0) return null;
        // The buffer must be Width*Height*4 BGRA bytes, top-down; premultiplied alpha means colour
        // channels are already scaled by alpha.
        return CanvasBitmap.CreateFromBytes(resourceCreator, image.ToBgraPixels(), image.Width, image.Height, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 96, CanvasAlphaMode.Premultiplied);
    }

    private static Windows.UI.Color ToColor(AnnotationColorValue color) => Windows.UI.Color.FromArgb(color.A, color.R, color.G, color.B);
}
