// Compile-only stand-in for Win2D's geometry and text types: the members the app calls, with
// Win2D's names and parameters. It never runs: every member throws.
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas.Geometry
{
    public enum CanvasFigureLoop
    {
        Open,
        Closed,
    }

    public sealed class CanvasPathBuilder : IDisposable
    {
        public CanvasPathBuilder(ICanvasResourceCreator resourceCreator) => throw StandIn.NotAvailable();

        public void BeginFigure(float startX, float startY) => throw StandIn.NotAvailable();

        public void AddLine(float x, float y) => throw StandIn.NotAvailable();

        public void EndFigure(CanvasFigureLoop figureLoop) => throw StandIn.NotAvailable();

        public void Dispose() => throw StandIn.NotAvailable();
    }

    public sealed class CanvasGeometry : IDisposable
    {
        private CanvasGeometry()
        {
        }

        public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => throw StandIn.NotAvailable();

        public void Dispose() => throw StandIn.NotAvailable();
    }
}

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasVerticalAlignment
    {
        Top,
        Bottom,
        Center,
    }

    public enum CanvasWordWrapping
    {
        Wrap,
        NoWrap,
        EmergencyBreak,
        WholeWord,
        Character,
    }

    public sealed class CanvasTextFormat : IDisposable
    {
        public string FontFamily
        {
            get => throw StandIn.NotAvailable();
            set => throw StandIn.NotAvailable();
        }

        public float FontSize
        {
            get => throw StandIn.NotAvailable();
            set => throw StandIn.NotAvailable();
        }

        public CanvasWordWrapping WordWrapping
        {
            get => throw StandIn.NotAvailable();
            set => throw StandIn.NotAvailable();
        }

        public CanvasVerticalAlignment VerticalAlignment
        {
            get => throw StandIn.NotAvailable();
            set => throw StandIn.NotAvailable();
        }

        public void Dispose() => throw StandIn.NotAvailable();
    }

    public sealed class CanvasTextLayout : IDisposable
    {
        public CanvasTextLayout(ICanvasResourceCreator resourceCreator, string textString, CanvasTextFormat textFormat,
            float requestedWidth, float requestedHeight) => throw StandIn.NotAvailable();

        public Rect LayoutBounds => throw StandIn.NotAvailable();

        public void Dispose() => throw StandIn.NotAvailable();
    }
}
