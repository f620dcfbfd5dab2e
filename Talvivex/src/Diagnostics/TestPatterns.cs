/*
 * Draws a fixed, invented billing dashboard inside a mock browser window as a diagnostic test
 * image. Sample allocates the bitmap and sets a transform that maps a 1600 by 1000 logical canvas
 * onto the requested size, with zoom and pan. It then calls the chrome, sidebar and content
 * painters in that order. Each painter draws in canvas units at hard-coded positions, reads the
 * static color and data tables, and creates and disposes its own brushes, pens and fonts.
 * DrawText, FillRounded and DrawRounded are the shared primitives the painters build on.
 */
using Talvivex.Imaging;

namespace Talvivex.Diagnostics;

/// <summary>
/// Renders a synthetic billing dashboard inside a mock browser window
/// into a bitmap, with optional zoom and pan.
/// </summary>
internal static class TestPatterns
{
    /// <summary>
    /// All drawing coordinates below are in this logical canvas, and Sample scales it to the output
    /// size, so the hard-coded positions do not depend on the output resolution.
    /// </summary>
    internal const float CanvasWidth = 1600f;
    internal const float CanvasHeight = 1000f;
    internal const float SelectionLeft = 0.155f;
    internal const float SelectionTop = 0.100f;
    internal const float SelectionRight = 0.985f;
    internal const float SelectionBottom = 0.930f;

    /// <summary>
    /// This palette is read by every painter, so changing a value here restyles every part of the
    /// image that uses it.
    /// </summary>
    private static readonly System.Drawing.Color ChromeFill = System.Drawing.Color.FromArgb(233, 236, 240);
    private static readonly System.Drawing.Color ChromeLine = System.Drawing.Color.FromArgb(214, 218, 224);
    private static readonly System.Drawing.Color Surface = System.Drawing.Color.FromArgb(255, 255, 255);
    private static readonly System.Drawing.Color PageFill = System.Drawing.Color.FromArgb(244, 246, 249);
    private static readonly System.Drawing.Color SidebarFill = System.Drawing.Color.FromArgb(20, 24, 33);
    private static readonly System.Drawing.Color SidebarText = System.Drawing.Color.FromArgb(147, 157, 172);
    private static readonly System.Drawing.Color TextPrimary = System.Drawing.Color.FromArgb(20, 23, 29);
    private static readonly System.Drawing.Color TextBody = System.Drawing.Color.FromArgb(71, 80, 94);
    private static readonly System.Drawing.Color TextMuted = System.Drawing.Color.FromArgb(118, 128, 140);
    private static readonly System.Drawing.Color Hairline = System.Drawing.Color.FromArgb(228, 232, 237);
    private static readonly System.Drawing.Color Grid = System.Drawing.Color.FromArgb(238, 241, 245);
    private static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(47, 111, 217);
    private static readonly System.Drawing.Color Positive = System.Drawing.Color.FromArgb(24, 148, 94);
    private static readonly System.Drawing.Color Negative = System.Drawing.Color.FromArgb(208, 75, 75);
    private static readonly System.Drawing.Color Warning = System.Drawing.Color.FromArgb(192, 134, 20);

    /// <summary>
    /// DrawCards draws these cards from left to right. The flag, not the sign in the delta text,
    /// picks green or red, so the second card shows a negative percentage in green.
    /// </summary>
    private static readonly (string Label, string Value, string Delta, bool Positive)[] Cards =
    [
        ("Net revenue", "$128,430", "+12.4% vs last month", true),
        ("Outstanding", "$9,180", "-18.2% vs last month", true),
        ("Overdue", "$2,140", "+4.0% vs last month", false)
    ];

    /// <summary>
    /// DrawTable draws one row per entry. The Status string selects the badge colors, and any value
    /// other than Paid or Pending gets the red styling.
    /// </summary>
    private static readonly (string Number, string Name, string Email, string Amount, string Due, string Status)[] Invoices =
    [
        ("INV-2041", "Elsa Lindqvist", "elsa.lindqvist@northwind.example", "$4,280.00", "12 Oct", "Paid"),
        ("INV-2042", "Mateo Fuentes", "mateo.fuentes@fuentes.example", "$1,150.00", "14 Oct", "Paid"),
        ("INV-2043", "Asha Kumar", "asha.kumar@orbita.example", "$12,900.00", "18 Oct", "Pending"),
        ("INV-2044", "Li Jun", "li.jun@harborlabs.example", "$760.00", "21 Oct", "Overdue")
    ];

    /// <summary>
    /// The series is in thousands, and DrawChart scales it against a fixed top of 40, so a value
    /// above 40 is plotted above the top grid line. It needs at least two entries, because the x
    /// step divides by Length - 1.
    /// </summary>
    private static readonly double[] WeeklyRevenue = [12.2, 15.4, 13.8, 18.1, 21.6, 19.2, 24.7, 27.9, 25.4, 30.2, 33.1, 35.6];
    /// <summary>
    /// The labels are in row order. DrawSidebar highlights index 3, and DrawNavigationGlyph picks
    /// each icon by the same index.
    /// </summary>
    private static readonly string[] Navigation = ["Overview", "Revenue", "Customers", "Invoices", "Reports", "Settings"];

    /// <summary>
    /// Renders the dashboard at width by height pixels. zoom multiplies the fit scale, and panX and
    /// panY are offsets given as fractions of the canvas size, applied after scaling.
    /// </summary>
    internal static Bitmap Sample(int width, int height, double zoom = 1.0, double panX = 0.0, double panY = 0.0)
    {
        var result = Bitmap.Create(width, height);
        using var graphics = System.Drawing.Graphics.FromImage(result.ToGdiBitmap());
        // Anti-aliasing and the high-quality modes keep the transformed shapes and text smooth
        // when the scale is not 1.
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        // The horizontal and vertical scales are computed separately, so an output whose aspect
        // ratio differs from 1600:1000 stretches the drawing instead of letterboxing it.
        var fitScale = (float)(width / CanvasWidth * zoom);
        var scaleY = (float)(height / CanvasHeight * zoom);
        // The translation is the pan converted to output pixels. For width 800, zoom 2 and panX
        // 0.25, fitScale is 800 / 1600 * 2 = 1 and the x offset is -0.25 * 1600 * 1 = -400, so
        // canvas x 400 lands on the left edge.
        graphics.Transform = new System.Drawing.Drawing2D.Matrix(
            fitScale, 0, 0, scaleY,
            (float)(-panX * CanvasWidth * fitScale),
            (float)(-panY * CanvasHeight * scaleY));

        // Later painters draw over earlier ones. The regions barely overlap: the chrome covers y 0
        // to 96, the sidebar covers x 0 to 252 below it, and the content takes the rest.
        DrawBrowserChrome(graphics);
        DrawSidebar(graphics);
        DrawContent(graphics);
        return result;
    }

    private static void DrawContent(System.Drawing.Graphics graphics)
    {
        // The page background fills everything right of the sidebar and below the chrome, since
        // 252 + 1348 = 1600 and 96 + 904 = 1000.
        using var pageBrush = new System.Drawing.SolidBrush(PageFill);
        graphics.FillRectangle(pageBrush, 252, 96, 1348, 904);

        using var domainTitle = new System.Drawing.Font("Segoe UI", 30, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        using var domainMeta = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
        DrawText(graphics, "Invoices", domainTitle, TextPrimary, 290, 126);
        DrawText(graphics, "October 2026  -  24 invoices  -  synced 4 minutes ago", domainMeta, TextMuted, 290, 168);
        // The page fill has to come first, because the helpers below paint their cards and panels
        // over it.
        DrawExportButton(graphics);
        DrawCards(graphics);
        DrawChart(graphics);
        DrawTable(graphics);
    }

    private static void DrawExportButton(System.Drawing.Graphics graphics)
    {
        using var accentBrush = new System.Drawing.SolidBrush(Accent);
        // The button spans x 1418 to 1560, so its center is 1418 + 142 / 2 = 1489, the x at which
        // the label is center-aligned.
        FillRounded(graphics, accentBrush, 1418, 124, 142, 44, 10);
        using var accentFont = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        DrawText(graphics, "Export report", accentFont, Surface, 1489, 137, System.Drawing.StringAlignment.Center);
    }

    private static void DrawCards(System.Drawing.Graphics graphics)
    {
        using var surfaceBrush = new System.Drawing.SolidBrush(Surface);
        using var hairlinePen = new System.Drawing.Pen(Hairline, 1);
        using var cardLabel = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
        using var cardValue = new System.Drawing.Font("Segoe UI", 29, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        using var cardDelta = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
        for (var index = 0; index < Cards.Length; index++)
        {
            // Cards are 407 wide on a 431 pitch, leaving 24-unit gaps. The three cards start at
            // 290, 721 and 1152, and the last one ends at 1559, next to the panels' right edge at
            // 1560.
            var x = 290 + index * 431;
            // The fill is drawn before the outline, so the hairline border sits on top of it.
            FillRounded(graphics, surfaceBrush, x, 200, 407, 120, 12);
            DrawRounded(graphics, hairlinePen, x, 200, 407, 120, 12);
            var (label, value, delta, positive) = Cards[index];
            DrawText(graphics, label, cardLabel, TextMuted, x + 24, 222);
            DrawText(graphics, value, cardValue, TextPrimary, x + 24, 250);
            DrawText(graphics, delta, cardDelta, positive ? Positive : Negative, x + 24, 288);
        }
    }

    private static void DrawChart(System.Drawing.Graphics graphics)
    {
        using var surfaceBrush = new System.Drawing.SolidBrush(Surface);
        using var hairlinePen = new System.Drawing.Pen(Hairline, 1);
        FillRounded(graphics, surfaceBrush, 290, 344, 1270, 256, 12);
        DrawRounded(graphics, hairlinePen, 290, 344, 1270, 256, 12);
        using var chartTitle = new System.Drawing.Font("Segoe UI", 18, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        using var chartMeta = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
        DrawText(graphics, "Weekly revenue", chartTitle, TextPrimary, 318, 366);
        DrawText(graphics, "1 Oct - 28 Oct", chartMeta, TextMuted, 318, 394);
        using var gridPen = new System.Drawing.Pen(Grid, 1);
        using var axisLabel = new System.Drawing.Font("Segoe UI", 13, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
        // Draws five grid lines, from $0k at y 560 up to $40k at y 426, spaced 33.5 apart. Since 4
        // * 33.5 = 134, the top line matches the height used to scale the data points.
        for (var gridIndex = 0; gridIndex <= 4; gridIndex++)
        {
            var y = 560 - 33.5F * gridIndex;
            graphics.DrawLine(gridPen, 372, y, 1532, y);
            // Far alignment right-aligns each label so it ends at x 358, just left of the grid.
            // The y - 9 lifts the text relative to its line.
            DrawText(graphics, "$" + (gridIndex * 10) + "k", axisLabel, TextMuted, 358, y - 9, System.Drawing.StringAlignment.Far);
        }

        var points = new List<System.Drawing.PointF>();
        for (var index = 0; index < WeeklyRevenue.Length; index++)
        {
            // Points are spread evenly over the 1160-wide plot. With 12 values the step is 1160 /
            // 11, about 105.5, and the last point falls on x 1532.
            var x = 372 + (1160F / (WeeklyRevenue.Length - 1)) * index;
            // Maps a value linearly from the range 0 to 40 onto y 560 to 426. For the last value,
            // 35.6 gives 560 - 0.89 * 134, which is about 440.7.
            var y = 560 - (float)(WeeklyRevenue[index] / 40.0) * 134;
            points.Add(new System.Drawing.PointF(x, y));
        }

        // Tint the area between the curve and the axis so the series reads as a
        // trend rather than unrelated dots.
        var fillArea = new List<System.Drawing.PointF>
        {
            new(points[0].X, 560),
        };
        // The polygon starts on the baseline under the first point, follows the curve, and drops
        // to the baseline at x 1532 under the last point, which closes the shape along the axis.
        fillArea.AddRange(points);
        fillArea.Add(new System.Drawing.PointF(1532, 560));

        // The gradient covers the band from y 426 to 560. Angle 90 runs it downward, from alpha 77
        // at the top to alpha 5 at the axis, in the accent's RGB.
        using var areaBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
            new System.Drawing.RectangleF(372, 560 - 134, 1160, 134),
            System.Drawing.Color.FromArgb(77, 47, 111, 217),
            System.Drawing.Color.FromArgb(5, 47, 111, 217),
            90);
        // The tint is filled before the line and markers so that they draw over it.
        graphics.FillPolygon(areaBrush, fillArea.ToArray());

        using var linePen = new System.Drawing.Pen(Accent, 2.6F)
        {
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
        };
        // Round joins and caps keep the thick polyline smooth at each data point.
        graphics.DrawLines(linePen, points.ToArray());

        using var pointFill = new System.Drawing.SolidBrush(Surface);
        using var pointRing = new System.Drawing.Pen(Accent, 2.2F);
        foreach (var p in points)
        {
            // Each marker is a 9-unit circle centered on its point, with the white fill drawn
            // first and the accent ring over it.
            graphics.FillEllipse(pointFill, p.X - 4.5F, p.Y - 4.5F, 9, 9);
            graphics.DrawEllipse(pointRing, p.X - 4.5F, p.Y - 4.5F, 9, 9);
        }

        // The last point gets a larger solid dot drawn over its ring. points[^1] relies on the
        // series being non-empty.
        var last = points[^1];
        using var lastPointFill = new System.Drawing.SolidBrush(Accent);
        graphics.FillEllipse(lastPointFill, last.X - 6, last.Y - 6, 12, 12);
        using var lastLabel = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        // The label is a literal equal to the last WeeklyRevenue value and does not follow that
        // array. It is placed up and to the left of the final point.
        DrawText(graphics, "$35.6k", lastLabel, Accent, last.X - 96, last.Y - 32);
    }

    private static void DrawTable(System.Drawing.Graphics graphics)
    {
        using var surfaceBrush = new System.Drawing.SolidBrush(Surface);
        using var hairlinePen = new System.Drawing.Pen(Hairline, 1);
        // The table panel shares the chart panel's x and width and starts 20 units below the
        // chart's bottom edge at 600.
        FillRounded(graphics, surfaceBrush, 290, 620, 1270, 300, 12);
        DrawRounded(graphics, hairlinePen, 290, 620, 1270, 300, 12);

        using var headerFont = new System.Drawing.Font("Segoe UI", 13, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        using var rowFont = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
        using var emailFont = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
        using var statusFont = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        DrawText(graphics, "INVOICE", headerFont, TextMuted, 318, 640);
        DrawText(graphics, "CUSTOMER", headerFont, TextMuted, 466, 640);
        // AMOUNT is right-aligned at 1240, the same x the amount values use, so the header and the
        // values share a right edge.
        DrawText(graphics, "AMOUNT", headerFont, TextMuted, 1240, 640, System.Drawing.StringAlignment.Far);
        DrawText(graphics, "DUE", headerFont, TextMuted, 1274, 640);
        DrawText(graphics, "STATUS", headerFont, TextMuted, 1392, 640);
        using var rowHairline = new System.Drawing.Pen(Hairline, 1);
        graphics.DrawLine(rowHairline, 318, 664, 1532, 664);

        for (var index = 0; index < Invoices.Length; index++)
        {
            // Rows are 54 apart, starting just below the header rule at 664. Each row puts the
            // name at y + 2 and the email at y + 26 beneath it.
            var y = 674 + index * 54;
            var (number, name, email, amount, due, status) = Invoices[index];
            DrawText(graphics, number, rowFont, TextBody, 318, y + 4);
            DrawText(graphics, name, rowFont, TextPrimary, 466, y + 2);
            DrawText(graphics, email, emailFont, TextMuted, 466, y + 26);
            DrawText(graphics, amount, rowFont, TextPrimary, 1240, y + 4, System.Drawing.StringAlignment.Far);
            DrawText(graphics, due, rowFont, TextBody, 1274, y + 4);
            // The status picks a tinted badge background and a matching text color, and the
            // discard arm handles every other status.
            var (background, color) = status switch
            {
                "Paid" => (System.Drawing.Color.FromArgb(230, 246, 238), Positive),
                "Pending" => (System.Drawing.Color.FromArgb(253, 243, 223), Warning),
                _ => (System.Drawing.Color.FromArgb(252, 234, 234), Negative),
            };
            using var badgeBrush = new System.Drawing.SolidBrush(background);
            // A 26-high badge with radius 13 has fully rounded ends. Its center, 1392 + 46 = 1438,
            // is where the status text is center-aligned.
            FillRounded(graphics, badgeBrush, 1392, y + 4, 92, 26, 13);
            DrawText(graphics, status, statusFont, color, 1438, y + 7, System.Drawing.StringAlignment.Center);
        }
    }

    /// <summary>
    /// FillRounded and DrawRounded each build and dispose their own path, so filling and then
    /// outlining one shape builds the path twice.
    /// </summary>
    private static void FillRounded(System.Drawing.Graphics graphics, System.Drawing.Brush brush, float x, float y, float width, float height, float radius)
    {
        using var path = RoundedPath(x, y, width, height, radius);
        graphics.FillPath(brush, path);
    }

    private static void DrawRounded(System.Drawing.Graphics graphics, System.Drawing.Pen pen, float x, float y, float width, float height, float radius)
    {
        using var path = RoundedPath(x, y, width, height, radius);
        graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// Builds the outline from four quarter arcs, clockwise from the top-left corner. GraphicsPath
    /// joins consecutive arcs with straight edges, and CloseFigure adds the left side. The corners
    /// assume that 2 * radius fits within both width and height.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath RoundedPath(float x, float y, float width, float height, float radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        var diameter = radius * 2;
        path.AddArc(x, y, diameter, diameter, 180, 90);
        path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
        path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
        path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static void DrawText(System.Drawing.Graphics graphics, string text, System.Drawing.Font font,
        System.Drawing.Color color, float x, float y, System.Drawing.StringAlignment alignment = System.Drawing.StringAlignment.Near)
    {
        using var brush = new System.Drawing.SolidBrush(color);
        // Starting from GenericTypographic drops the default format's extra padding, so text
        // starts exactly at the given point. Alignment decides whether x is the text's left edge,
        // center or right edge, and NoWrap keeps the text on one line.
        using var format = new System.Drawing.StringFormat(System.Drawing.StringFormat.GenericTypographic)
        {
            Alignment = alignment,
            LineAlignment = System.Drawing.StringAlignment.Near,
            FormatFlags = System.Drawing.StringFormatFlags.NoWrap,
            Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
        };
        graphics.DrawString(text, font, brush, x, y, format);
    }

    private static void DrawBrowserChrome(System.Drawing.Graphics graphics)
    {
        using var chromeBrush = new System.Drawing.SolidBrush(ChromeFill);
        // The chrome band spans the full canvas width and the top 96 units, which is where the
        // sidebar and page begin.
        graphics.FillRectangle(chromeBrush, 0, 0, CanvasWidth, 96);

        using var surfaceBrush = new System.Drawing.SolidBrush(Surface);
        using var accentBrush = new System.Drawing.SolidBrush(Accent);

        // Favicon and tab.
        FillRounded(graphics, surfaceBrush, 58, 8, 330, 42, 12);
        // The tab's rounded shape covers y 8 to 50. This rectangle over its lower 18 units squares
        // off the bottom corners, leaving only the top ones round.
        graphics.FillRectangle(surfaceBrush, 58, 32, 330, 18);
        FillRounded(graphics, accentBrush, 76, 16, 22, 22, 6);
        using (var dot = new System.Drawing.SolidBrush(Surface))
        {
            graphics.FillEllipse(dot, 82, 22, 10, 10);
        }
        using (var tabFont = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
        using (var closeBrush = new System.Drawing.SolidBrush(TextMuted))
        {
            DrawText(graphics, "Meridian - Billing", tabFont, TextBody, 110, 19);
            using var closePen = new System.Drawing.Pen(TextMuted, 2)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
            };
            // Draws two crossed 14-unit strokes centered at (413, 27), to the right of the tab
            // text.
            graphics.DrawLine(closePen, 406, 27, 420, 27);
            graphics.DrawLine(closePen, 413, 20, 413, 34);
        }

        // Address bar.
        FillRounded(graphics, surfaceBrush, 58, 52, 1010, 40, 20);
        using (var barPen = new System.Drawing.Pen(ChromeLine, 1))
        {
            DrawRounded(graphics, barPen, 58, 52, 1010, 40, 20);
        }

        using var lockPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(154, 163, 176), 2)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
        };
        // This pen draws two chevrons pointing opposite ways and a 290-degree open arc, all to the
        // left of the URL text.
        graphics.DrawLines(lockPen, [new System.Drawing.PointF(80, 72), new System.Drawing.PointF(88, 64), new System.Drawing.PointF(80, 56)]);
        graphics.DrawLines(lockPen, [new System.Drawing.PointF(102, 56), new System.Drawing.PointF(110, 64), new System.Drawing.PointF(102, 72)]);
        graphics.DrawArc(lockPen, 122, 56, 14, 14, 30, 290);
        using (var urlFont = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
        {
            DrawText(graphics, "app.meridian.example/billing/invoices", urlFont, TextBody, 152, 62);
        }

        // Profile and menu.
        using (var avatarBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(51, 110, 168)))
        using (var avatarFont = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
        using (var menuBrush = new System.Drawing.SolidBrush(TextMuted))
        {
            // The avatar circle spans x 1104 to 1134, so its letter is centered at 1119.
            graphics.FillEllipse(avatarBrush, 1104, 57, 30, 30);
            DrawText(graphics, "B", avatarFont, Surface, 1119, 63, System.Drawing.StringAlignment.Center);
            for (var index = 0; index < 3; index++)
            {
                // Three 5-unit dots, 12 units apart, form the menu icon.
                graphics.FillEllipse(menuBrush, 1152 + index * 12, 68, 5, 5);
            }
        }
    }

    private static void DrawSidebar(System.Drawing.Graphics graphics)
    {
        using (var sidebarBrush = new System.Drawing.SolidBrush(SidebarFill))
        {
            // The sidebar fills x 0 to 252 below the chrome, meeting the page fill that starts at
            // x 252.
            graphics.FillRectangle(sidebarBrush, 0, 96, 252, 904);
        }

        using var accentBrush = new System.Drawing.SolidBrush(Accent);
        FillRounded(graphics, accentBrush, 26, 122, 26, 26, 7);
        using (var dot = new System.Drawing.SolidBrush(Surface))
        {
            graphics.FillEllipse(dot, 33, 129, 12, 12);
        }
        using (var workspaceFont = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
        using (var itemFont = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
        using (var itemBoldFont = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
        using (var glyphBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(47, 111, 217)))
        using (var glyphPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(107, 118, 134), 1.8F) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
        using (var activeGlyphPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 255, 255), 1.8F) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
        {
            DrawText(graphics, "Meridian", workspaceFont, System.Drawing.Color.FromArgb(236, 240, 245), 64, 126);

            for (var index = 0; index < Navigation.Length; index++)
            {
                // Rows are 46 apart from y 186. The highlight is 38 high, so centerY = y + 19 puts
                // each glyph at its vertical middle.
                var y = 186 + index * 46;
                // Only index 3 is drawn active, with a blue highlight, the white glyph pen and a
                // bold white label.
                var active = index == 3;
                if (active)
                {
                    FillRounded(graphics, glyphBrush, 18, y, 216, 38, 9);
                }

                var pen = active ? activeGlyphPen : glyphPen;
                var centerY = y + 19;
                DrawNavigationGlyph(graphics, pen, index, 40, centerY);
                DrawText(graphics, Navigation[index], active ? itemBoldFont : itemFont, active ? Surface : SidebarText, 66, y + 10);
            }

            using var footerLine = new System.Drawing.Pen(System.Drawing.Color.FromArgb(36, 42, 53), 1);
            // The divider at y 888 separates the navigation list from the profile block at the
            // bottom.
            graphics.DrawLine(footerLine, 18, 888, 234, 888);
            using var avatarBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(51, 110, 168));
            using var avatarTextFont = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            using var bellTextFont = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            graphics.FillEllipse(avatarBrush, 24, 908, 30, 30);
            // The initial is center-aligned at 39, the middle of the avatar circle that spans x 24
            // to 54.
            DrawText(graphics, "B", bellTextFont, Surface, 39, 915, System.Drawing.StringAlignment.Center);
            DrawText(graphics, "Beth Carver", bellTextFont, System.Drawing.Color.FromArgb(226, 231, 238), 66, 906);
            DrawText(graphics, "Finance admin", avatarTextFont, SidebarText, 66, 926);
        }
    }

    /// <summary>
    /// Draws a roughly 14-unit icon centered at (x, y) with the caller's pen, so the active row's
    /// white pen carries through. Indices 0 to 4 each have their own shape, and every other index,
    /// including 5, falls to the default case.
    /// </summary>
    private static void DrawNavigationGlyph(System.Drawing.Graphics graphics, System.Drawing.Pen pen, int index, float x, float y)
    {
        switch (index)
        {
            case 0:
                // Draws two stacked V shapes pointing down, 6 units apart.
                graphics.DrawLines(pen, [new System.Drawing.PointF(x - 7, y - 5), new System.Drawing.PointF(x, y), new System.Drawing.PointF(x + 7, y - 5)]);
                graphics.DrawLines(pen, [new System.Drawing.PointF(x - 7, y + 1), new System.Drawing.PointF(x, y + 6), new System.Drawing.PointF(x + 7, y + 1)]);
                break;
            case 1:
                // Draws three vertical bars of heights 12, 8 and 12 that share a bottom edge at y
                // + 6.
                graphics.DrawLine(pen, x - 7, y + 6, x - 7, y - 6);
                graphics.DrawLine(pen, x - 1, y + 6, x - 1, y - 2);
                graphics.DrawLine(pen, x + 5, y + 6, x + 5, y - 6);
                break;
            case 2:
                // Draws an outer ring 14 across with a ring 6 across inside it.
                graphics.DrawEllipse(pen, x - 7, y - 7, 14, 14);
                graphics.DrawEllipse(pen, x - 3, y - 3, 6, 6);
                break;
            case 3:
                // Draws a square with a horizontal rule across it just above the center.
                graphics.DrawRectangle(pen, x - 7, y - 7, 14, 14);
                graphics.DrawLine(pen, x - 7, y - 1, x + 7, y - 1);
                break;
            case 4:
                graphics.DrawLines(pen, [new System.Drawing.PointF(x - 7, y + 6), new System.Drawing.PointF(x - 2, y - 1), new System.Drawing.PointF(x + 2, y + 2), new System.Drawing.PointF(x + 7, y - 6)]);
                break;
            default:
                // Draws an outer ring 14 across around a 4-unit center ring.
                graphics.DrawEllipse(pen, x - 7, y - 7, 14, 14);
                graphics.DrawEllipse(pen, x - 2, y - 2, 4, 4);
                break;
        }
    }

}
