// Compile-only stand-in for Win2D's XAML control (Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)
// and its event arguments: the members the app calls, with Win2D's names. It never runs.
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.UI
{
    public sealed class CanvasCreateResourcesEventArgs
    {
        private CanvasCreateResourcesEventArgs()
        {
        }
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs
    {
        private CanvasDrawEventArgs()
        {
        }

        public CanvasDrawingSession DrawingSession => throw StandIn.NotAvailable();
    }

    public sealed class CanvasControl : Microsoft.UI.Xaml.Controls.UserControl, ICanvasResourceCreatorWithDpi
    {
        public Color ClearColor
        {
            get => throw StandIn.NotAvailable();
            set => throw StandIn.NotAvailable();
        }

        public event TypedEventHandler<CanvasControl, CanvasCreateResourcesEventArgs>? CreateResources
        {
            add => throw StandIn.NotAvailable();
            remove => throw StandIn.NotAvailable();
        }

        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw
        {
            add => throw StandIn.NotAvailable();
            remove => throw StandIn.NotAvailable();
        }

        public void Invalidate() => throw StandIn.NotAvailable();

        public void RemoveFromVisualTree() => throw StandIn.NotAvailable();
    }
}
