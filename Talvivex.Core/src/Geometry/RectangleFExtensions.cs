using System.Drawing;

namespace Talvivex.Geometry;

public static class RectangleFExtensions
{
    public static float MidX(this RectangleF rect) => rect.X + rect.Width / 2;

    public static float MidY(this RectangleF rect) => rect.Y + rect.Height / 2;
}
