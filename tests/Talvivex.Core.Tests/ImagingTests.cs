/*
 * Tests for saving, encoding and format parsing of captures. A two-tone bitmap is drawn through
 * its GDI+ view, saved through ScreenshotStore and decoded back with System.Drawing to check its
 * size and colours. JPEG encoding of a fresh bitmap is checked for a white background, and a
 * disposed bitmap is checked to fail the save without creating the output folder. Stored format
 * names are checked to round-trip through ImageFormats and to read through AppSettings. Each test
 * instance owns a TempDirectory that is disposed with it.
 */
using System.Drawing;
using Talvivex.Imaging;
using Talvivex.Settings;
using Talvivex.Storage;
using Bitmap = Talvivex.Imaging.Bitmap;

namespace Talvivex.Core.Tests;

public sealed class ImagingTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>Left half red, right half blue, so a decoded file shows it kept its pixels.</summary>
    private static Bitmap TwoToneImage(int width, int height)
    {
        var image = Bitmap.Create(width, height);
        // The drawing goes through the GDI+ bitmap that ToGdiBitmap returns; the test relies on
        // those strokes showing up in the returned image when it is encoded.
        using var graphics = Graphics.FromImage(image.ToGdiBitmap());
        graphics.FillRectangle(Brushes.Red, 0, 0, width / 2, height);
        // The right fill starts at width / 2 and spans width - width / 2, so an odd width leaves
        // no unfilled column: for 65 that is 32 plus 33.
        graphics.FillRectangle(Brushes.Blue, width / 2, 0, width - width / 2, height);
        return image;
    }

    [Theory]
    [InlineData(ImageFormat.Png, ".png")]
    [InlineData(ImageFormat.Jpeg, ".jpg")]
    public async Task ASavedScreenshotDecodesAtItsSizeAndASecondInTheSameSecondGetsASuffix(ImageFormat format, string extension)
    {
        using var image = TwoToneImage(64, 40);
        var store = new ScreenshotStore(_temp.Path, format);
        // A fixed moment puts both saves in the same second, so the second file name needs the "
        // (2)" suffix.
        var moment = new DateTimeOffset(2026, 3, 5, 14, 7, 9, TimeSpan.Zero);

        var first = await store.SaveAsync(image, moment);
        var second = await store.SaveAsync(image, moment);

        Assert.EndsWith(extension, first);
        Assert.Equal(Path.GetFileNameWithoutExtension(first) + " (2)" + extension, Path.GetFileName(second));
        using var decoded = new System.Drawing.Bitmap(first);
        Assert.Equal(new Size(64, 40), decoded.Size);
        // The sample points sit a quarter in from each side at mid-height (8 and 56 of 64, row 20
        // of 40), away from the red-blue boundary that JPEG blurs. The loose thresholds allow for
        // lossy encoding.
        var left = decoded.GetPixel(8, 20);
        var right = decoded.GetPixel(56, 20);
        Assert.True(left.R > 200 && left.B < 60, $"left {left}");
        Assert.True(right.B > 200 && right.R < 60, $"right {right}");
    }

    [Fact]
    public async Task JpegFlattensTransparencyOntoWhite()
    {
        // The check that brightness is above 0.95 shows that JPEG encoding put this fresh,
        // unpainted bitmap on white.
        using var image = Bitmap.Create(16, 16);
        var data = await ImageEncoding.DataAsync(image, ImageFormat.Jpeg);

        using var decoded = new System.Drawing.Bitmap(new MemoryStream(data!));
        Assert.True(decoded.GetPixel(8, 8).GetBrightness() > 0.95f);
    }

    [Fact]
    public async Task AnImageThatCannotBeEncodedFailsTheSaveAndWritesNothing()
    {
        var image = TwoToneImage(8, 8);
        // Disposing the bitmap before the save makes the save fail. The folder check then shows
        // the store did not create its output directory before encoding.
        image.Dispose();
        var store = new ScreenshotStore(_temp.File("out"), ImageFormat.Png);

        var error = await Assert.ThrowsAsync<ScreenshotStoreException>(() => store.SaveAsync(image));
        Assert.Equal(SaveError.EncodingFailed, error.Error);
        Assert.False(Directory.Exists(_temp.File("out")));
    }

    [Fact]
    public void StoredFormatNamesRoundTripAndAnUnknownOneReadsAsPng()
    {
        Assert.All(ImageFormats.All, format => Assert.Equal(format, ImageFormats.Parse(ImageFormats.RawValue(format))));
        // Parse gives null for an unknown name, while the settings layer reads the same stored
        // text as Png.
        Assert.Null(ImageFormats.Parse("gif"));

        var settings = new AppSettings(new JsonFileSettingsStore(_temp.File("settings.json"), AppSettings.RegisteredDefaults));
        settings.SetText(AppSettings.Keys.SaveFormat, "gif");
        Assert.Equal(ImageFormat.Png, settings.SaveFormat);
    }
}
