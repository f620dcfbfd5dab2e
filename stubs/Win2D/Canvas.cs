// Compile-only stand-in for Win2D's Microsoft.Graphics.Canvas namespace: the types and members
// the app calls, with Win2D's names and parameters. It never runs: every member throws.
using System.Numerics;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

internal static class StandIn
{
    internal static Exception NotAvailable() =>
        new PlatformNotSupportedException("Win2D stand-in: the app draws with the real Win2D on Windows.");
}

public interface ICanvasImage : IDisposable
{
}

public interface ICanvasResourceCreator
{
}

public interface ICanvasResourceCreatorWithDpi : ICanvasResourceCreator
{
}

public enum CanvasAlphaMode
{
    Premultiplied,
    Straight,
    Ignore,
}

public enum CanvasAntialiasing
{
    Antialiased,
    Aliased,
}

public enum CanvasImageInterpolation
{
    NearestNeighbor,
    Linear,
    Cubic,
    MultiSampleLinear,
    Anisotropic,
    HighQualityCubic,
}

public sealed class CanvasActiveLayer : IDisposable
{
    public void Dispose() => throw StandIn.NotAvailable();
}

public class CanvasBitmap : ICanvasImage
{
    public static CanvasBitmap CreateFromBytes(ICanvasResourceCreator resourceCreator, byte[] bytes, int widthInPixels,
        int heightInPixels, global::Windows.Graphics.DirectX.DirectXPixelFormat format, float dpi, CanvasAlphaMode alpha) =>
        throw StandIn.NotAvailable();

    public void Dispose() => throw StandIn.NotAvailable();
}

public sealed class CanvasDrawingSession : ICanvasResourceCreatorWithDpi, IDisposable
{
    public Matrix3x2 Transform
    {
        get => throw StandIn.NotAvailable();
        set => throw StandIn.NotAvailable();
    }

    public CanvasAntialiasing Antialiasing
    {
        get => throw StandIn.NotAvailable();
        set => throw StandIn.NotAvailable();
    }

    public CanvasActiveLayer CreateLayer(float opacity, Rect clipRectangle) => throw StandIn.NotAvailable();

    public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth) => throw StandIn.NotAvailable();

    public void DrawRectangle(Rect rect, Color color, float strokeWidth) => throw StandIn.NotAvailable();

    public void FillRectangle(Rect rect, Color color) => throw StandIn.NotAvailable();

    public void DrawRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color, float strokeWidth) => throw StandIn.NotAvailable();

    public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color) => throw StandIn.NotAvailable();

    public void DrawEllipse(float x, float y, float radiusX, float radiusY, Color color, float strokeWidth) => throw StandIn.NotAvailable();

    public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth) => throw StandIn.NotAvailable();

    public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity,
        CanvasImageInterpolation interpolation) => throw StandIn.NotAvailable();

    public void DrawText(string text, float x, float y, Color color, CanvasTextFormat format) => throw StandIn.NotAvailable();

    public void DrawTextLayout(CanvasTextLayout textLayout, float x, float y, Color color) => throw StandIn.NotAvailable();

    public void Dispose() => throw StandIn.NotAvailable();
}
