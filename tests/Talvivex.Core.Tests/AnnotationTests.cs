using System.Drawing;
using Talvivex.Annotations;
using Talvivex.Imaging;
using Talvivex.Settings;
using Talvivex.Storage;
using Bitmap = Talvivex.Imaging.Bitmap;

namespace Talvivex.Core.Tests;

public sealed class AnnotationTests : IDisposable
{
    private const int Width = 200;
    private const int Height = 150;
    private static readonly AnnotationColor Blue = new(0, 0, 1);
    private static readonly AnnotationColor Red = new(1, 0, 0);
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>A 4 px white and grey checkerboard: blurring it changes every pixel.</summary>
    private static Bitmap Checkerboard()
    {
        var pixels = new byte[Width * Height * 4];
        for (var y = 0; y < Height; y++)
        for (var x = 0; x < Width; x++)
        {
            var value = (byte)((x / 4 + y / 4) % 2 == 0 ? 255 : 96);
            var offset = (y * Width + x) * 4;
            pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = value;
            pixels[offset + 3] = 255;
        }
        return Bitmap.FromPixels(pixels, Width, Height);
    }

    private static Color Pixel(byte[] bgra, int x, int y)
    {
        var offset = (y * Width + x) * 4;
        return Color.FromArgb(bgra[offset + 3], bgra[offset + 2], bgra[offset + 1], bgra[offset]);
    }

    private static AnnotationSession SessionOverCheckerboard()
    {
        // The editor disposes its crop as soon as the session has it.
        using var capture = Checkerboard();
        return new AnnotationSession(capture);
    }

    [Fact]
    public async Task AnAnnotatedCaptureExportsWithEachMarkInPlace()
    {
        using var session = SessionOverCheckerboard();
        session.Add(new Annotation(AnnotationKind.Rectangle, [new(20, 20), new(80, 60)]) { Color = Blue, StrokeWidth = 4 });
        session.Add(new Annotation(AnnotationKind.Arrow, [new(110, 20), new(180, 60)]) { Color = Blue, StrokeWidth = 4 });
        session.Add(new Annotation(AnnotationKind.Text, [new(20, 130)]) { Color = Red, Text = "Hi", FontSize = 32 });
        session.Add(new Annotation(AnnotationKind.Blur, [new(110, 90), new(180, 140)]));

        using var rendered = session.RenderedImage();
        Assert.NotNull(rendered);
        var output = rendered.ToBgraPixels();
        var original = session.BaseImage.ToBgraPixels();

        // The border takes the rectangle's colour; the inside keeps the capture.
        Assert.Equal(Color.FromArgb(255, 0, 0, 255), Pixel(output, 50, 20));
        Assert.Equal(Color.FromArgb(255, 0, 0, 255), Pixel(output, 20, 40));
        Assert.Equal(Pixel(original, 50, 40), Pixel(output, 50, 40));

        // The blur changes its region and stops at its edge.
        var changed = 0;
        for (var y = 90; y < 140; y++)
        for (var x = 110; x < 180; x++)
            if (Pixel(output, x, y) != Pixel(original, x, y)) changed++;
        Assert.True(changed > 70 * 50 * 3 / 4, $"{changed} blurred pixels");
        for (var x = 100; x < 190; x++)
        {
            Assert.Equal(Pixel(original, x, 86), Pixel(output, x, 86));
            Assert.Equal(Pixel(original, x, 143), Pixel(output, x, 143));
        }
        for (var y = 90; y < 140; y++)
        {
            Assert.Equal(Pixel(original, 107, y), Pixel(output, 107, y));
            Assert.Equal(Pixel(original, 183, y), Pixel(output, 183, y));
        }

        // Text ink stands just above its baseline ("Hi" has no descender).
        bool IsRed(Color color) => color.R > 200 && color.G < 60 && color.B < 60;
        var above = Enumerable.Range(20, 60).Any(x => Enumerable.Range(110, 19).Any(y => IsRed(Pixel(output, x, y))));
        var below = Enumerable.Range(0, Width).Any(x => Enumerable.Range(133, Height - 133).Any(y => IsRed(Pixel(output, x, y))));
        Assert.True(above);
        Assert.False(below);

        // Saved as PNG, the file decodes to the same pixels.
        var path = await new ScreenshotStore(_temp.Path, ImageFormat.Png).SaveAsync(rendered);
        using var decoded = new System.Drawing.Bitmap(path);
        foreach (var (x, y) in new[] { (50, 20), (50, 40), (140, 110), (30, 120), (5, 5) })
            Assert.Equal(Pixel(output, x, y).ToArgb(), decoded.GetPixel(x, y).ToArgb());
    }

    [Fact]
    public void UndoRemovesTheLastAddAndRedoRestoresIt()
    {
        using var session = SessionOverCheckerboard();
        var first = new Annotation(AnnotationKind.Line, [new(0, 0), new(50, 50)]);
        var second = new Annotation(AnnotationKind.Ellipse, [new(60, 60), new(90, 90)]);
        session.Add(first);
        session.Add(second);

        session.Undo();
        Assert.Equal([first.Id], session.Annotations.Select(annotation => annotation.Id));
        Assert.True(session.CanRedo);

        session.Redo();
        Assert.Equal([first.Id, second.Id], session.Annotations.Select(annotation => annotation.Id));
        Assert.False(session.CanRedo);
    }

    [Fact]
    public void AMoveUndoesInOneStepAndAPressThatMovesNothingLeavesNoStep()
    {
        using var session = SessionOverCheckerboard();
        var box = new Annotation(AnnotationKind.Rectangle, [new(10, 10), new(40, 40)]);
        session.Add(box);

        session.BeginGeometryChange();
        for (var step = 1; step <= 5; step++)
            session.Replace(box.TranslatedBy(new PointF(step * 10, 0)));
        Assert.Equal(60, session.Annotations[0].Points[0].X);

        session.BeginGeometryChange();
        session.Undo();
        Assert.Equal(box, session.Annotations[0]);
        session.Undo();
        Assert.Empty(session.Annotations);
        Assert.False(session.CanUndo);
    }

    [Fact]
    public void DeleteSelectedRemovesOnlyTheSelectedAnnotation()
    {
        using var session = SessionOverCheckerboard();
        var keep = new Annotation(AnnotationKind.Line, [new(0, 0), new(50, 50)]);
        var remove = new Annotation(AnnotationKind.Line, [new(0, 50), new(50, 0)]);
        session.Add(keep);
        session.Add(remove);

        Assert.False(session.DeleteSelected());
        session.Select(remove.Id);
        Assert.True(session.DeleteSelected());

        Assert.Equal([keep.Id], session.Annotations.Select(annotation => annotation.Id));
        Assert.Null(session.SelectedAnnotation);
    }

    [Fact]
    public void AnnotationAtPicksTheTopmost()
    {
        using var session = SessionOverCheckerboard();
        var lower = new Annotation(AnnotationKind.Blur, [new(10, 10), new(100, 100)]);
        var upper = new Annotation(AnnotationKind.Pixelate, [new(40, 40), new(120, 120)]);
        session.Add(lower);
        session.Add(upper);

        Assert.Equal(upper.Id, session.AnnotationAt(new PointF(50, 50))?.Id);
        Assert.Equal(lower.Id, session.AnnotationAt(new PointF(20, 20))?.Id);
        Assert.Null(session.AnnotationAt(new PointF(150, 20)));
    }

    [Fact]
    public void PixelateChangesItsRegionAndNothingAroundIt()
    {
        using var session = SessionOverCheckerboard();
        session.Add(new Annotation(AnnotationKind.Pixelate, [new(24, 24), new(72, 72)]));

        using var rendered = session.RenderedImage();
        var output = rendered!.ToBgraPixels();
        var original = session.BaseImage.ToBgraPixels();

        var changed = Enumerable.Range(24, 48).Sum(x => Enumerable.Range(24, 48).Count(y => Pixel(output, x, y) != Pixel(original, x, y)));
        Assert.True(changed > 48 * 48 / 2, $"{changed} pixelated pixels");
        Assert.All(Enumerable.Range(16, 64), x =>
        {
            Assert.Equal(Pixel(original, x, 22), Pixel(output, x, 22));
            Assert.Equal(Pixel(original, x, 73), Pixel(output, x, 73));
        });
    }

    [Fact]
    public void AnImageTooLargeToRenderGivesNoExport()
    {
        using var wide = Bitmap.Create(ImageCompositorLimits.MaximumDimension + 1, 1);
        using var session = new AnnotationSession(wide);
        Assert.Null(session.RenderedImage());
    }
}
