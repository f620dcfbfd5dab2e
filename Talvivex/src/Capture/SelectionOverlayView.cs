/*
 * Shows a full-display capture overlay. It freezes a screenshot of one display and lets the user
 * drag out, move or resize a selection rectangle, or pick a window in window mode. It then
 * annotates the selected pixels in place, with floating toolbars. Pointer handlers feed a single
 * `_mode` state machine. Any selection change tears down the annotation session, and `EndDrag`
 * starts a new one through `InitiateInPlace` once the rect is valid. Points pass through three
 * spaces: XAML DIPs, display-local physical pixels for the selection, and image pixels inside the
 * cropped session, converted by `ToLocal`, `ToDip` and `ToImage`. Win2D redraws everything on each
 * `Invalidate`, and results leave through the copy, save, share and cancel events.
 */
using System.Drawing;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Talvivex.Annotations;
using Talvivex.Diagnostics;
using Talvivex.Editor;
using Talvivex.HotKeys;
using Talvivex.Platform;
using Talvivex.Settings;
using Talvivex.Utilities;
using Point = Windows.Foundation.Point;
using Thickness = Microsoft.UI.Xaml.Thickness;
using WUColor = Windows.UI.Color;

namespace Talvivex.Capture;

public sealed class SelectionOverlayView : UserControl, IDisposable
{
    /// <summary>
    /// Native cursor handles, loaded from the system's shared cursors by numeric id when the type
    /// first initializes. `CursorHandle` looks up the entry for `CurrentCursor`, so any cursor that
    /// can become current needs a key here.
    /// </summary>
    private static readonly Dictionary<OverlayCursor, nint> CursorShapes = new()
    {
        [OverlayCursor.Default] = NativeMethods.LoadCursor(0, 32512),
        [OverlayCursor.Cross] = NativeMethods.LoadCursor(0, 32515),
        [OverlayCursor.Hand] = NativeMethods.LoadCursor(0, 32649),
        [OverlayCursor.Move] = NativeMethods.LoadCursor(0, 32646),
        [OverlayCursor.SizeHorizontal] = NativeMethods.LoadCursor(0, 32644),
        [OverlayCursor.SizeVertical] = NativeMethods.LoadCursor(0, 32645),
        [OverlayCursor.Text] = NativeMethods.LoadCursor(0, 32513)
    };

    /// <summary>
    /// Builds one `InputSystemCursor` for every `OverlayCursor` value through `ShapeFor`, so
    /// `ApplyCursor` can index this dictionary with any enum value.
    /// </summary>
    private static readonly Dictionary<OverlayCursor, Microsoft.UI.Input.InputSystemCursor> InputCursors =
        Enum.GetValues<OverlayCursor>().ToDictionary(cursor => cursor,
            cursor => Microsoft.UI.Input.InputSystemCursor.Create(ShapeFor(cursor)));

    /// <summary>
    /// Gap in DIPs between the horizontal toolbar and a popup placed above or below it.
    /// </summary>
    private const double PopupGap = 8;
    /// <summary>
    /// The colour popup is the 300×360 picker plus 8 DIPs of border padding on each side, so 316
    /// wide and at least 376 high.
    /// </summary>
    private const double ColorPopupWidth = 316;
    private const double ColorPopupHeight = 380;
    private const double ThicknessPopupWidth = 214;
    private const double ThicknessPopupHeight = 58;

    /// <summary>
    /// Holds the selection in display-local physical pixels, the same space as `ToLocal` output.
    /// </summary>
    private readonly SelectionState _selection = new();
    private readonly CanvasControl _canvas;
    /// <summary>
    /// Transparent layer above the non-hit-testable canvas. It receives every pointer event and
    /// owns the visible cursor.
    /// </summary>
    private readonly CursorSurface _input;
    private readonly Grid _root;
    private readonly Border _horizontalBar;
    private readonly Border _verticalBar;
    private readonly StackPanel _horizontalRow;
    private readonly StackPanel _verticalColumn;
    /// <summary>
    /// Maps each tool to its button in the vertical bar. It is rebuilt with that bar and cleared on
    /// teardown, and `RefreshBarState` walks it to mark the current tool.
    /// </summary>
    private readonly Dictionary<AnnotationTool, HudButton> _toolButtons = [];
    private readonly DisplayInfo _display;
    private readonly ICaptureEngine _engine;
    private HudButton? _undoButton;
    private HudButton? _redoButton;
    private HudButton? _styleButton;
    private HudButton? _thicknessButton;
    /// <summary>
    /// Bar modes of the last build. `LayoutBars` rebuilds a bar only when its mode changes, and
    /// resetting these to `None` forces the next layout to rebuild both.
    /// </summary>
    private InPlaceBarMode _verticalMode;
    private InPlaceBarMode _horizontalMode;
    /// <summary>
    /// GPU copy of `SourceImage`, created lazily by `FrozenBitmap` and bound to the canvas's
    /// current device.
    /// </summary>
    private CanvasBitmap? _frozen;
    /// <summary>
    /// Screenshot taken in `OnLoaded` when no `FrozenFrame` was supplied. This view disposes it in
    /// `ReleaseFrozen`.
    /// </summary>
    private Imaging.Bitmap? _captured;
    private bool _disposed;
    /// <summary>
    /// True from a press until `EndDrag`. While set, `SyncOverlay` keeps the toolbars hidden.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// In window mode this stays false until a candidate window is clicked. Until then input only
    /// tracks the hovered window and drawing only shows its badge.
    /// </summary>
    private bool _windowPicked;
    private Interaction _mode;
    private SelectionHandle _dragHandle;
    /// <summary>
    /// Desktop-space point where the current selection move started. Moves use the offset from this
    /// point.
    /// </summary>
    private PointF _dragOriginGlobal;
    /// <summary>
    /// Snapshot of the selection at press time for move and resize. Every drag step is computed
    /// from it, and `_hasDragOriginRect` says whether it is valid.
    /// </summary>
    private RectangleF _dragOriginRect;
    private bool _hasDragOriginRect;
    private AnnotationSession? _session;
    private AnnotationTool? _tool;
    /// <summary>
    /// Annotation being drawn. It is not in the session until `EndAnnotationDrag` accepts it.
    /// </summary>
    private Annotation? _draft;
    /// <summary>
    /// Clone of the annotation as it was when a move or resize began. Non-null means such a drag is
    /// in progress, and each step is recomputed from this copy.
    /// </summary>
    private Annotation? _dragOriginal;
    private AnnotationResizeHandle? _annotationHandle;
    /// <summary>
    /// Press point in image pixels. Moves use it as the drag origin, and shape drafts use it as
    /// their fixed first point.
    /// </summary>
    private PointF _annotationDragStart;
    /// <summary>
    /// Integer pixel rect of the crop inside the display. Its origin offsets image space, and its
    /// width over the image width gives `BaseScale`.
    /// </summary>
    private RectangleF _baseFrame;
    private Border? _thicknessPopup;
    private Slider? _thicknessSlider;
    private TextBlock? _thicknessLabel;
    private Border? _colorPopup;
    private TextBox? _textBox;
    /// <summary>
    /// Image-space baseline where committed text is anchored. It is computed when the text box
    /// opens.
    /// </summary>
    private PointF _textBaseline;
    private AnnotationColor _color = AnnotationColor.Default;
    /// <summary>
    /// Initial stroke width. `InitiateInPlace` replaces it with the clamped saved setting whenever
    /// a session starts.
    /// </summary>
    private double _strokeWidth = 15;

    /// <summary>
    /// Decides what a press inside an active selection does, in priority order. A handle of the
    /// selected annotation starts a resize, and a point inside that annotation starts a move. Any
    /// annotation under the point also starts a move, except with the Text tool. With no tool the
    /// press clears the selection; the Text tool opens a text box; any other tool starts a draft.
    /// Pending text is committed first so it exists before hit testing.
    /// </summary>
    private void BeginAnnotationInteraction(PointF local)
    {
        CommitText();
        // Without a session there is nothing to edit, and `None` makes later drag moves do
        // nothing.
        if (_session is null)
        {
            _mode = Interaction.None;
            return;
        }

        var point = ToImage(local);
        _annotationDragStart = point;

        if (_session.SelectedAnnotation is { } selected)
        {
            if (AnnotationHandleAt(selected, point) is { } handle)
            {
                // Opens a geometry change on the session before any `Replace` during this drag.
                // The clone is the fixed base for every resize step.
                _session.BeginGeometryChange();
                _dragOriginal = selected.Clone();
                _annotationHandle = handle;
                _mode = Interaction.ResizeAnnotation;
                Invalidate();
                return;
            }

            if (selected.Contains(point))
            {
                BeginAnnotationMove(selected);
                return;
            }
        }

        // With the Text tool, a click over an existing annotation places new text instead of
        // grabbing that annotation.
        if (_tool != AnnotationTool.Text && _session.AnnotationAt(point) is { } hit)
        {
            BeginAnnotationMove(hit);
            return;
        }

        if (_tool is null)
        {
            _session.Select(null);
            _mode = Interaction.None;
            RefreshBarState();
            Invalidate();
            return;
        }

        _session.Select(null);
        if (_tool == AnnotationTool.Text)
        {
            _mode = Interaction.None;
            RefreshBarState();
            BeginTextEntry(local);
            return;
        }

        var kind = AnnotationKinds.Of(_tool.Value);
        // A shape draft starts as two copies of the press point. `ApplyAnnotationDrag` then
        // replaces the second point as the pointer moves.
        _draft = new Annotation(kind, [point, point])
        {
            Color = _color,
            StrokeWidth = _strokeWidth
        };
        // Freehand drafts start from a single point and grow by appending.
        if (kind == AnnotationKind.Freehand)
        {
            _draft.Points = [point];
        }
        _mode = Interaction.DrawAnnotation;
        Invalidate();
    }

    private void BeginAnnotationMove(Annotation annotation)
    {
        _session?.Select(annotation.Id);
        _session?.BeginGeometryChange();
        _dragOriginal = annotation.Clone();
        _annotationHandle = null;
        _mode = Interaction.MoveAnnotation;
        RefreshBarState();
        Invalidate();
    }

    /// <summary>
    /// Converts a 10-DIP grab radius into image pixels. For example, with `PixelScale` 2 and
    /// `BaseScale` 0.5 the radius is 10×2/0.5 = 40 image pixels. Handles are tried in
    /// `ResizeHandlesFor` order and the first within range wins.
    /// </summary>
    private AnnotationResizeHandle? AnnotationHandleAt(Annotation annotation, PointF point)
    {
        var tolerance = (float)(10 * PixelScale / (BaseScale <= 0 ? 1 : BaseScale));
        foreach (var handle in Annotation.ResizeHandlesFor(annotation.Kind))
        {
            if (Annotation.Distance(point, annotation.LocationOf(handle)) <= tolerance)
            {
                return handle;
            }
        }

        return null;
    }

    /// <summary>
    /// Moves and resizes are recomputed from `_dragOriginal` using the total offset since the
    /// press, so repeated steps cannot drift. `Replace` swaps the result into the session.
    /// </summary>
    private void ApplyAnnotationDrag(PointF local)
    {
        var point = ToImage(local);
        if (_dragOriginal is not null)
        {
            var updated = _annotationHandle is { } handle
                ? _dragOriginal.Resized(handle, point)
                : _dragOriginal.TranslatedBy(new PointF(point.X - _annotationDragStart.X, point.Y - _annotationDragStart.Y));
            _session?.Replace(updated);
            Invalidate();
            return;
        }

        if (_draft is null)
        {
            return;
        }

        if (_draft.Kind == AnnotationKind.Freehand)
        {
            // A freehand point is added only when it lies at least one image pixel from the last
            // one. A point 0.4 px away is skipped, which keeps slow drags from piling up
            // duplicates.
            if (_draft.Points.Count == 0 || Annotation.Distance(point, _draft.Points[^1]) >= 1)
            {
                _draft.Points.Add(point);
            }
        }
        else
        {
            // Non-freehand drafts always have exactly two points, the fixed press point and the
            // current point.
            _draft.Points = [_annotationDragStart, point];
        }
        Invalidate();
    }

    /// <summary>
    /// Finishes an annotation drag. A move or resize is already in the session, so only its state
    /// is cleared. A draft is accepted, selected and the tool dropped, so the next press selects
    /// instead of drawing again. A rejected draft leaves the tool active.
    /// </summary>
    private void EndAnnotationDrag()
    {
        if (_dragOriginal is not null)
        {
            _dragOriginal = null;
            _annotationHandle = null;
            RefreshBarState();
            return;
        }

        if (_draft is null)
        {
            return;
        }

        var completed = _draft;
        _draft = null;
        var bounds = completed.Bounds;
        // A freehand stroke needs two points. A shape is rejected only when both sides are under 2
        // px, so a 50×0 line survives.
        var tooSmall = completed.Kind == AnnotationKind.Freehand
            ? completed.Points.Count < 2
            : bounds.Width < 2 && bounds.Height < 2;
        if (!tooSmall && _session is not null)
        {
            _session.Add(completed);
            _session.Select(completed.Id);
            _tool = null;
        }
        RefreshBarState();
    }

    /// <summary>
    /// Commits pending text before switching, so typing followed by a tool change keeps the text.
    /// </summary>
    private void SelectTool(AnnotationTool? tool)
    {
        CommitText();
        _tool = tool;
        RefreshBarState();
        Invalidate();
    }

    private void Undo()
    {
        _session?.Undo();
        RefreshBarState();
        Invalidate();
    }

    private void Redo()
    {
        _session?.Redo();
        RefreshBarState();
        Invalidate();
    }

    private void DeleteSelected()
    {
        // Redraws only when the session reports that something was removed.
        if (_session?.DeleteSelected() == true)
        {
            RefreshBarState();
            Invalidate();
        }
    }

    /// <summary>
    /// Restyles the selected annotation with the current colour and width by replacing it with a
    /// modified clone. With nothing selected, the style only affects later annotations. Callers
    /// invalidate.
    /// </summary>
    private void ApplyStyleToSelection()
    {
        var selected = _session?.SelectedAnnotation;
        if (selected is null)
        {
            return;
        }

        var updated = selected.Clone();
        updated.Color = _color;
        updated.StrokeWidth = _strokeWidth;
        _session?.Replace(updated);
    }

    /// <summary>
    /// Shared toolbar chrome. Bars start collapsed. With left/top alignment, the margin
    /// `LayoutBars` sets acts as an absolute position inside the root grid.
    /// </summary>
    private static Border BuildBar(Microsoft.UI.Xaml.Controls.Panel content) => new()
    {
        Background = EditorTheme.Brush(WUColor.FromArgb(216, 28, 28, 30)),
        BorderBrush = EditorTheme.Brush(WUColor.FromArgb(56, 255, 255, 255)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(InPlaceSpec.CornerRadius),
        Padding = new Thickness(InPlaceSpec.Padding),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        Visibility = Visibility.Collapsed,
        Child = content,
        IsTabStop = false
    };

    /// <summary>
    /// Maps a tool to its icon-font glyph. Any tool not listed gets the Pen glyph.
    /// </summary>
    internal static string GlyphFor(AnnotationTool tool) => tool switch
    {
        AnnotationTool.Pen => "\uE70F",
        AnnotationTool.Arrow => "\uE72A",
        AnnotationTool.Rectangle => "\uE739",
        AnnotationTool.Ellipse => "\uEA3A",
        AnnotationTool.Text => "\uE8D2",
        AnnotationTool.Blur => "\uEB42",
        AnnotationTool.Line => "\uE738",
        AnnotationTool.Highlight => "\uE7E6",
        AnnotationTool.Pixelate => "\uE80A",
        _ => "\uE70F"
    };

    /// <summary>
    /// Single gate for the toolbars. It needs an active selection of at least 1×1 px, no drag in
    /// progress and, in window mode, a picked window. It also tries to start the annotation
    /// session, since the bars act on it.
    /// </summary>
    private void SyncOverlay()
    {
        if (_disposed)
        {
            return;
        }

        var rect = _selection.Rect;
        if (!(_selection.IsActive && rect.Width >= 1 && rect.Height >= 1) || _isDragging || (IsWindowMode && !_windowPicked))
        {
            HideBars();
            return;
        }

        // Starting a session can fail with no source image or a crop outside the image, so
        // activity is checked again afterwards.
        InitiateInPlace();
        if (!IsInPlaceActive)
        {
            HideBars();
            return;
        }

        LayoutBars(rect);
    }

    /// <summary>
    /// Places the bars in DIPs, because XAML sizes and margins use DIPs. The container is the
    /// display size divided by the scale, so 3840×2160 at scale 2 gives 1920×1080. Bar modes come
    /// from the selection's DIP size, so small selections get reduced bars. `BarAnchor.Resolve`
    /// picks positions and `Clamped` keeps each bar on screen.
    /// </summary>
    private void LayoutBars(RectangleF selectionPhysical)
    {
        var scale = PixelScale <= 0 ? 1 : PixelScale;
        var selection = ToDip(selectionPhysical);
        var container = new RectangleF(0, 0, (float)(_display.Bounds.Width / scale), (float)(_display.Bounds.Height / scale));
        var verticalMode = InPlaceSpec.VerticalMode(selection.Height);
        var horizontalMode = InPlaceSpec.HorizontalMode(selection.Width);

        // A rebuild happens only on a mode change, so buttons and their handlers survive ordinary
        // moves and resizes.
        if (verticalMode != _verticalMode)
        {
            _verticalMode = verticalMode;
            RebuildVerticalBar(verticalMode);
        }
        if (horizontalMode != _horizontalMode)
        {
            _horizontalMode = horizontalMode;
            RebuildHorizontalBar(horizontalMode);
        }

        if (verticalMode == InPlaceBarMode.None && horizontalMode == InPlaceBarMode.None)
        {
            HideBars();
            return;
        }

        var horizontalSize = new SizeF((float)InPlaceSpec.HorizontalWidthFor(horizontalMode), (float)InPlaceSpec.BarThickness);
        var verticalSize = new SizeF((float)InPlaceSpec.BarThickness, (float)InPlaceSpec.VerticalBarHeight(InPlaceSpec.VerticalToolsFor(verticalMode).Count));
        var placement = BarAnchor.Resolve(selection, container, horizontalSize, verticalSize);

        if (horizontalMode != InPlaceBarMode.None)
        {
            var frame = BarAnchor.Clamped(placement.Horizontal, container);
            _horizontalBar.Width = horizontalSize.Width;
            _horizontalBar.Height = horizontalSize.Height;
            _horizontalBar.Margin = new Thickness(frame.Left, frame.Top, 0, 0);
            _horizontalBar.Visibility = Visibility.Visible;
        }
        else
        {
            _horizontalBar.Visibility = Visibility.Collapsed;
        }

        if (verticalMode != InPlaceBarMode.None)
        {
            var frame = BarAnchor.Clamped(placement.Vertical, container);
            _verticalBar.Width = verticalSize.Width;
            _verticalBar.Height = verticalSize.Height;
            _verticalBar.Margin = new Thickness(frame.Left, frame.Top, 0, 0);
            _verticalBar.Visibility = Visibility.Visible;
        }
        else
        {
            _verticalBar.Visibility = Visibility.Collapsed;
        }

        // Runs after a possible rebuild so new buttons show the current tool, undo/redo
        // availability and colour.
        RefreshBarState();
    }

    /// <summary>
    /// The popups are placed relative to the horizontal bar, so they close with it.
    /// </summary>
    private void HideBars()
    {
        _horizontalBar.Visibility = Visibility.Collapsed;
        _verticalBar.Visibility = Visibility.Collapsed;
        CloseThicknessPopup();
        CloseColorPopup();
    }

    /// <summary>
    /// Clears `_toolButtons` along with the visual children, so `RefreshBarState` never touches
    /// detached buttons. Each `foreach` iteration captures its own `tool`, so every button selects
    /// its own tool.
    /// </summary>
    private void RebuildVerticalBar(InPlaceBarMode mode)
    {
        _verticalColumn.Children.Clear();
        _toolButtons.Clear();
        if (mode == InPlaceBarMode.None)
        {
            return;
        }

        foreach (var tool in InPlaceSpec.VerticalToolsFor(mode))
        {
            var button = new HudButton(GlyphFor(tool), InPlaceSpec.ButtonSize)
            {
                Tooltip = TooltipText.Build(
                    L10n.T(AnnotationTools.LocalizedNameKey(tool)),
                    EditorShortcuts.ToolDisplay(tool, AppSettings.Shared))
            };
            button.Invoked += () => SelectTool(tool);
            _toolButtons[tool] = button;
            _verticalColumn.Children.Add(button.Root);
        }
    }

    /// <summary>
    /// `Full` mode adds style, thickness, a divider, undo and redo. Every other non-`None` mode
    /// gets only share, copy, save and close. The optional button fields are nulled first so
    /// `RefreshBarState` skips the ones that are absent.
    /// </summary>
    private void RebuildHorizontalBar(InPlaceBarMode mode)
    {
        _horizontalRow.Children.Clear();
        _undoButton = null;
        _redoButton = null;
        _styleButton = null;
        _thicknessButton = null;
        if (mode == InPlaceBarMode.None)
        {
            return;
        }

        if (mode == InPlaceBarMode.Full)
        {
            _styleButton = new HudButton("\uE790", InPlaceSpec.ButtonSize) { Tooltip = L10n.T("editor.style") };
            _styleButton.Invoked += ShowColorPopup;
            _horizontalRow.Children.Add(_styleButton.Root);

            _thicknessButton = new HudButton("\uE9E9", InPlaceSpec.ButtonSize) { Tooltip = L10n.T("editor.strokeWidth") };
            _thicknessButton.Invoked += ToggleThicknessPopup;
            _horizontalRow.Children.Add(_thicknessButton.Root);

            // One-pixel vertical divider between the style controls and the history buttons.
            _horizontalRow.Children.Add(new Border
            {
                Width = 1,
                Height = 20,
                Background = EditorTheme.Brush(EditorTheme.PanelStroke),
                VerticalAlignment = VerticalAlignment.Center
            });

            _undoButton = new HudButton("\uE7A7", InPlaceSpec.ButtonSize) { Tooltip = ActionTooltip(EditorShortcutKind.Undo) };
            _undoButton.Invoked += Undo;
            _horizontalRow.Children.Add(_undoButton.Root);

            _redoButton = new HudButton("\uE7A6", InPlaceSpec.ButtonSize) { Tooltip = ActionTooltip(EditorShortcutKind.Redo) };
            _redoButton.Invoked += Redo;
            _horizontalRow.Children.Add(_redoButton.Root);
        }

        // These buttons raise their events directly, without the `HasSelection` check the keyboard
        // paths apply. The bars only appear for a selection of at least 1 px.
        var share = new HudButton("\uE72D", InPlaceSpec.ButtonSize) { Tooltip = ActionTooltip(EditorShortcutKind.Share) };
        share.Invoked += () => ShareRequested?.Invoke();
        _horizontalRow.Children.Add(share.Root);

        var copy = new HudButton("\uE8C8", InPlaceSpec.ButtonSize) { Tooltip = ActionTooltip(EditorShortcutKind.Copy) };
        copy.Invoked += () => CopyRequested?.Invoke();
        _horizontalRow.Children.Add(copy.Root);

        var save = new HudButton("\uE74E", InPlaceSpec.ButtonSize) { Tooltip = ActionTooltip(EditorShortcutKind.Save) };
        save.Invoked += () => SaveRequested?.Invoke();
        _horizontalRow.Children.Add(save.Root);

        var close = new HudButton("\uE711", InPlaceSpec.ButtonSize) { Tooltip = ActionTooltip(EditorShortcutKind.CloseOverlay) };
        close.Invoked += () => Cancelled?.Invoke();
        _horizontalRow.Children.Add(close.Root);
    }

    /// <summary>
    /// Builds a tooltip from a localized name plus the configured shortcut text. Any kind not
    /// listed, such as `CloseOverlay`, uses the close key.
    /// </summary>
    private static string ActionTooltip(EditorShortcutKind kind)
    {
        var key = kind switch
        {
            EditorShortcutKind.Undo => "editor.undo",
            EditorShortcutKind.Redo => "editor.redo",
            EditorShortcutKind.Share => "editor.share",
            EditorShortcutKind.Copy => "editor.copy",
            EditorShortcutKind.Save => "editor.save",
            _ => "editor.close"
        };
        return TooltipText.Build(L10n.T(key), EditorShortcuts.DisplayString(kind, AppSettings.Shared));
    }

    /// <summary>
    /// Re-applies all button state and is called after most changes. Without a session undo and
    /// redo are disabled, and buttons absent in the current mode are skipped.
    /// </summary>
    private void RefreshBarState()
    {
        foreach (var (tool, button) in _toolButtons)
        {
            button.IsSelected = tool == _tool;
        }

        if (_undoButton is not null)
        {
            _undoButton.IsEnabled = _session?.CanUndo ?? false;
        }
        if (_redoButton is not null)
        {
            _redoButton.IsEnabled = _session?.CanRedo ?? false;
        }
        if (_styleButton is not null)
        {
            _styleButton.GlyphColor = EditorTheme.ToColor(_color);
        }

        SyncThicknessControls();
    }

    /// <summary>
    /// Builds the layer stack in z-order: canvas at the bottom, input surface, then the two bars.
    /// Popups and the text box are added later, so they sit above the input surface and get pointer
    /// input before it.
    /// </summary>
    public SelectionOverlayView(DisplayInfo display, ICaptureEngine engine)
    {
        _display = display;
        _engine = engine;

        _canvas = new CanvasControl
        {
            ClearColor = Microsoft.UI.Colors.Transparent,
            IsHitTestVisible = false
        };
        _canvas.CreateResources += OnCreateResources;
        _canvas.Draw += OnDraw;

        _input = new CursorSurface
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent)
        };
        _input.PointerPressed += OnPointerPressed;
        _input.PointerMoved += OnPointerMoved;
        _input.PointerReleased += OnPointerReleased;
        // Losing capture ends the drag as a release would, so `_mode` and `_isDragging` cannot
        // stay stuck.
        _input.PointerCaptureLost += (_, _) => EndDrag();
        _input.DoubleTapped += OnDoubleTapped;

        _horizontalRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = InPlaceSpec.Spacing,
            VerticalAlignment = VerticalAlignment.Center
        };
        _verticalColumn = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = InPlaceSpec.Spacing
        };
        _horizontalBar = BuildBar(_horizontalRow);
        _verticalBar = BuildBar(_verticalColumn);

        _root = new Grid();
        _root.Children.Add(_canvas);
        _root.Children.Add(_input);
        _root.Children.Add(_horizontalBar);
        _root.Children.Add(_verticalBar);
        Content = _root;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Making the control focusable lets `OnLoaded` focus it, so `KeyDown` reaches `OnKeyDown`.
        IsTabStop = true;
        KeyDown += OnKeyDown;
    }

    public event Action? SelectionChanged;
    public event Action? Cancelled;
    public event Action? CopyRequested;
    public event Action? SaveRequested;
    public event Action? ShareRequested;

    /// <summary>
    /// Window rects in desktop coordinates, tested in list order. The first one containing the
    /// point wins, so list order decides overlaps.
    /// </summary>
    public IReadOnlyList<WindowCandidate> Candidates { get; set; } = [];

    public bool IsWindowMode { get; init; }

    /// <summary>
    /// When set, no capture runs and this image is drawn instead. `ReleaseFrozen` disposes only its
    /// own capture, not this frame.
    /// </summary>
    public Imaging.Bitmap? FrozenFrame { get; init; }

    /// <summary>
    /// Applied in `OnLoaded` after capture, in display-local physical pixels.
    /// </summary>
    public RectangleF? PresetSelection { get; init; }

    public OverlayCursor CurrentCursor { get; private set; } = OverlayCursor.Cross;

    /// <summary>
    /// Handle of the candidate under the pointer in window mode, or 0 when none.
    /// </summary>
    public nint HoveredWindow { get; private set; }
    public nint HoveredWindowId => HoveredWindow;

    /// <summary>
    /// Needs 4 px per side, stricter than the 1 px that starts a session. A 2×2 rect can be
    /// annotated, but Confirm, double-tap and the copy, save and share keys ignore it.
    /// </summary>
    public bool HasSelection => _selection.IsActive && _selection.Rect is { Width: >= 4, Height: >= 4 };
    public RectangleF SelectionRect => _selection.Rect;

    /// <summary>
    /// Adds the display origin. A display at (-1920, 0) with a rect at x = 100 yields x = -1820.
    /// </summary>
    public RectangleF SelectionRectGlobal
    {
        get
        {
            var r = _selection.Rect;
            return new RectangleF(
                r.X + _display.Bounds.X,
                r.Y + _display.Bounds.Y,
                r.Width,
                r.Height);
        }
    }

    /// <summary>
    /// Captures off the UI thread after `Prepare` runs on it. Because this is `async void`, the
    /// `_disposed` check after the await discards a capture that finished after `Dispose`. A
    /// failure is logged and the overlay continues with no image, which leaves the annotation
    /// session unable to start.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyCursor(OverlayCursor.Cross);

        try
        {
            if (FrozenFrame is null)
            {
                _engine.Prepare();
                var captured = await Task.Run(() => _engine.CaptureDisplay(_display, false));
                if (_disposed)
                {
                    captured?.Dispose();
                    return;
                }

                _captured = captured;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("overlay.capture", ex);
            _captured = null;
        }

        // Applied after the capture so the `SyncOverlay` below can crop from the source image.
        if (PresetSelection is { } preset)
        {
            _selection.SetRect(preset);
        }

        // Takes keyboard focus so shortcuts and Escape work immediately.
        _ = Focus(FocusState.Programmatic);
        Invalidate();
        SyncOverlay();
    }

    /// <summary>
    /// Frees the image copies when the view leaves the tree. The annotation session is left alone.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) => ReleaseFrozen();

    public void Invalidate() => _canvas.Invalidate();

    /// <summary>
    /// Clears the selection, which makes `SyncOverlay` hide the bars. The session itself is torn
    /// down by the next selection change or `Teardown`.
    /// </summary>
    public void Reset()
    {
        _selection.Reset();
        _hasDragOriginRect = false;
        SyncOverlay();
        Invalidate();
    }

    /// <summary>
    /// Tears down first, so handlers of `Cancelled` see an already cleared view.
    /// </summary>
    public void Cancel()
    {
        Teardown();
        Cancelled?.Invoke();
    }

    /// <summary>
    /// Confirming means copying, and only a selection of at least 4×4 px qualifies.
    /// </summary>
    public void Confirm()
    {
        if (HasSelection)
        {
            CopyRequested?.Invoke();
        }
    }

    public void RequestCopy() => CopyRequested?.Invoke();

    public void RequestSave() => SaveRequested?.Invoke();

    public void RequestShare() => ShareRequested?.Invoke();

    /// <summary>
    /// Clears all interaction state, disposes the session and releases both image copies.
    /// Afterwards the frozen screen is drawn only if a `FrozenFrame` was supplied.
    /// </summary>
    public void Teardown()
    {
        _selection.Reset();
        _hasDragOriginRect = false;
        _isDragging = false;
        _windowPicked = false;
        _mode = Interaction.None;
        TeardownInPlace();
        HideBars();
        ReleaseFrozen();
    }

    /// <summary>Rasterization scale (physical = device-independent × scale).</summary>
    internal double PixelScale
    {
        get
        {
            // Before load `XamlRoot` is null, and the scale can read 0. In both cases the
            // display's own scale is used.
            var xamlScale = XamlRoot?.RasterizationScale ?? 0;
            return xamlScale > 0 ? xamlScale : _display.Scale;
        }
    }

    /// <summary>
    /// Multiplier for chrome drawn in physical pixels, so borders and handles keep a constant DIP
    /// size. Non-positive scales fall back to 1.
    /// </summary>
    private float ChromeScale => (float)(PixelScale <= 0 ? 1 : PixelScale);

    /// <summary>
    /// A 7-DIP grab radius expressed in physical pixels, so 14 at 200%.
    /// </summary>
    private float HandleTolerance => 7f * ChromeScale;

    /// <summary>
    /// DIP pointer position to physical display-local pixels. (100, 50) at scale 1.5 becomes (150,
    /// 75).
    /// </summary>
    private PointF ToLocal(Point position)
    {
        var scale = PixelScale;
        return new PointF((float)(position.X * scale), (float)(position.Y * scale));
    }

    /// <summary>
    /// Shifts by the display origin into desktop coordinates, the space that `Candidates` bounds
    /// use.
    /// </summary>
    private PointF ToGlobal(PointF local) =>
        new(_display.Bounds.X + local.X, _display.Bounds.Y + local.Y);

    /// <summary>
    /// Inverse of `ToLocal` for a rect, with a non-positive scale treated as 1.
    /// </summary>
    private RectangleF ToDip(RectangleF physical)
    {
        var scale = PixelScale <= 0 ? 1 : PixelScale;
        return new RectangleF(
            (float)(physical.X / scale),
            (float)(physical.Y / scale),
            (float)(physical.Width / scale),
            (float)(physical.Height / scale));
    }

    /// <summary>
    /// A double-tap confirms only when a usable selection exists and the tap lands inside it. In
    /// window mode a window must already be picked.
    /// </summary>
    private void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (IsWindowMode && !_windowPicked)
        {
            return;
        }
        if (!HasSelection)
        {
            return;
        }

        var local = ToLocal(e.GetPosition(_canvas));
        if (!_selection.Rect.Contains(local))
        {
            return;
        }

        Confirm();
    }

    /// <summary>
    /// Idempotent. It disposes the session and image copies and removes the canvas from the visual
    /// tree. No events are raised.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        TeardownInPlace();
        ReleaseFrozen();
        _canvas.RemoveFromVisualTree();
    }

    /// <summary>
    /// Fills the session with a fixed set of sample annotations when `DemoContent` is set, then
    /// selects the Pen. Positions are given in a 1600×1000 virtual layout mapped by `At`. Stroke
    /// widths scale by image width / 1600, so on an 800-px-wide image a width of 3 becomes 1.5.
    /// </summary>
    private void PopulateDemoAnnotations()
    {
        if (_session is null)
        {
            return;
        }

        var pixelWidth = _session.BaseImage.Width;
        var ratio = pixelWidth / 1600f;
        var blue = AnnotationColor.Default;
        var red = new AnnotationColor(0.0, 0.478, 1.0);
        var orange = new AnnotationColor(1.0, 0.58, 0);

        _session.Add(new Annotation(AnnotationKind.Blur, [At(466, 697), At(700, 719)])
        {
            Color = blue,
            StrokeWidth = 3 * ratio
        });
        _session.Add(new Annotation(AnnotationKind.Ellipse, [At(466, 860), At(690, 882)])
        {
            Color = blue,
            StrokeWidth = 3 * ratio
        });
        _session.Add(new Annotation(AnnotationKind.Highlight, [At(1126, 795), At(1242, 795)])
        {
            Color = new AnnotationColor(1.0, 0.80, 0, 0.35),
            StrokeWidth = 6.5 * ratio
        });
        _session.Add(new Annotation(AnnotationKind.Arrow, [At(1152, 200), At(1559, 320)])
        {
            Color = blue,
            StrokeWidth = 4 * ratio
        });
        _session.Add(new Annotation(AnnotationKind.Line, [At(1186, 248), At(1420, 158)])
        {
            Color = red,
            StrokeWidth = 4 * ratio
        });
        _session.Add(new Annotation(AnnotationKind.Rectangle, [At(306, 242), At(506, 290)])
        {
            Color = orange,
            StrokeWidth = 4 * ratio
        });
        _session.Add(new Annotation(AnnotationKind.Text, [At(940, 126)])
        {
            Color = blue,
            StrokeWidth = 3 * ratio,
            Text = "Send to accounting",
            FontSize = 30 * ratio
        });
        _session.Add(new Annotation(AnnotationKind.Freehand,
            [At(1384, 840), At(1412, 826), At(1452, 830), At(1478, 852), At(1456, 874), At(1414, 872), At(1388, 856),
                At(1384, 840)])
        {
            Color = blue,
            StrokeWidth = 4 * ratio
        });

        SelectTool(AnnotationTool.Pen);
    }

    /// <summary>
    /// Maps a virtual layout point to image pixels: divide by the virtual size, subtract the
    /// offset, divide by the scale, multiply by the image size. Virtual (248, 100) gives 248/1600 −
    /// 0.155 = 0 and 100/1000 − 0.1 = 0, so it maps to the image origin. Without a session the
    /// image size is treated as 1×1.
    /// </summary>
    private PointF At(float virtualX, float virtualY)
    {
        var w = _session?.BaseImage.Width ?? 1;
        var h = _session?.BaseImage.Height ?? 1;
        const float scaleX = 0.83000004f;
        const float scaleY = 0.83f;
        const float offsetX = 0.155f;
        const float offsetY = 0.1f;
        return new PointF((virtualX / 1600f - offsetX) / scaleX * w,
            (virtualY / 1000f - offsetY) / scaleY * h);
    }

    /// <summary>
    /// Uploads the source image once, as premultiplied BGRA at 96 DPI, so one bitmap unit equals
    /// one physical pixel under `OnDraw`'s transform. It returns null when there is no image, and
    /// the cache is cleared on device loss and release.
    /// </summary>
    private CanvasBitmap? FrozenBitmap()
    {
        if (_frozen is not null)
        {
            return _frozen;
        }

        var source = SourceImage;
        if (source is null)
        {
            return null;
        }

        _frozen = CanvasBitmap.CreateFromBytes(
            _canvas,
            source.ToBgraPixels(),
            source.Width,
            source.Height,
            global::Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
            96f,
            CanvasAlphaMode.Premultiplied);
        return _frozen;
    }

    /// <summary>
    /// Disposes the GPU copy and this view's own capture. A supplied `FrozenFrame` is not disposed
    /// here.
    /// </summary>
    private void ReleaseFrozen()
    {
        _frozen?.Dispose();
        _frozen = null;
        _captured?.Dispose();
        _captured = null;
    }

    /// <summary>
    /// Resources are recreated on device loss. Cached CanvasBitmaps belong to the old device, so
    /// they are dropped here and rebuilt lazily on the next draw; the captured screenshot they are
    /// built from is kept.
    /// </summary>
    private void OnCreateResources(CanvasControl sender, Microsoft.Graphics.Canvas.UI.CanvasCreateResourcesEventArgs args)
    {
        _frozen?.Dispose();
        _frozen = null;
        // Session bitmaps are Win2D resources on the same device, so they are dropped for the same
        // reason.
        ReleaseSessionBitmaps();
    }

    /// <summary>
    /// The canvas works in DIPs, so scaling by 1/`PixelScale` lets every drawing call use physical
    /// pixels. Layers are painted in order, each on top of the last: frozen screen, then either the
    /// window badge or dimming, then annotations, border, handles and the size badge.
    /// </summary>
    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var width = _display.Bounds.Width;
        var height = _display.Bounds.Height;
        var session = args.DrawingSession;

        var scale = (float)(1.0 / (PixelScale <= 0 ? 1 : PixelScale));
        session.Transform = Matrix3x2.CreateScale(scale, scale);
        session.Antialiasing = CanvasAntialiasing.Antialiased;

        var bitmap = FrozenBitmap();
        if (bitmap is not null)
        {
            OverlayDrawing.DrawFrozenScreen(session, bitmap, width, height);
        }

        // Before a window is picked, only the screenshot and the hovered window's badge are drawn.
        if (IsWindowMode && !_windowPicked)
        {
            DrawWindowBadge(session, width, height);
            return;
        }

        // No selection yet, so the whole display is dimmed.
        if (!_selection.IsActive)
        {
            OverlayDrawing.DrawFullDim(session, width, height);
            return;
        }

        var active = _selection.Rect;
        OverlayDrawing.DrawDim(session, active, width, height);
        DrawAnnotations(session);
        OverlayDrawing.DrawSelectionBorder(session, active, ChromeScale);
        OverlayDrawing.DrawHandles(session, active, ChromeScale);
        OverlayDrawing.DrawDimensionBadge(session, active, OverlayDrawing.FormatDimensions(active), ChromeScale);
    }

    /// <summary>
    /// Re-describes the hovered window on each draw, converting its desktop bounds to display-local
    /// pixels. It draws nothing when the window cannot be described or lies off this display.
    /// </summary>
    private void DrawWindowBadge(CanvasDrawingSession session, float width, float height)
    {
        if (HoveredWindow == 0)
        {
            return;
        }

        var candidate = WindowDetector.Describe(HoveredWindow, NativeProcess.CurrentId);
        if (candidate is null)
        {
            return;
        }

        var local = SelectionHandleMath.LocalRectFromGlobal(candidate.Bounds, _display.Bounds);
        if (local.Width < 1 || local.Height < 1)
        {
            return;
        }

        OverlayDrawing.DrawBadgeForWindow(session, new RectangleF(0, 0, width, height), local, candidate.DisplayName, ChromeScale);
    }

    /// <summary>
    /// A supplied frame takes precedence over the capture taken in `OnLoaded`.
    /// </summary>
    private Imaging.Bitmap? SourceImage => FrozenFrame ?? _captured;

    public bool DemoContent { get; init; }

    /// <summary>
    /// Annotation mode is defined purely by an existing session.
    /// </summary>
    internal bool IsInPlaceActive => _session is not null;

    /// <summary>
    /// Physical pixels per image pixel. For a 400-px crop frame over a 400-px image this is 1. It
    /// falls back to 1 without a session or with a degenerate width.
    /// </summary>
    private double BaseScale => _session is not null && _session.BaseImage.Width >= 1 && _baseFrame.Width >= 1
        ? _baseFrame.Width / _session.BaseImage.Width
        : 1;

    /// <summary>
    /// Removes the crop origin, then divides by the scale. With the frame at (100, 50) and scale 1,
    /// local (130, 80) becomes (30, 30).
    /// </summary>
    private PointF ToImage(PointF local)
    {
        var scale = BaseScale;
        return new PointF((float)((local.X - _baseFrame.X) / scale), (float)((local.Y - _baseFrame.Y) / scale));
    }

    /// <summary>
    /// Starts the annotation session from the selected pixels. It does nothing if a session exists,
    /// the view is disposed, the rect is empty, no window is picked in window mode, or there is no
    /// source image.
    /// </summary>
    private void InitiateInPlace()
    {
        if (_session is not null || _disposed)
        {
            return;
        }

        var rect = _selection.Rect;
        if (!_selection.IsActive || rect.Width < 1 || rect.Height < 1)
        {
            return;
        }

        if (IsWindowMode && !_windowPicked)
        {
            return;
        }

        var source = SourceImage;
        if (source is null)
        {
            return;
        }

        // Rounds the rect, forces sides to at least 1 and clips to the image. (-10.4, 5.6, 50.2,
        // 20) rounds to (-10, 6, 50, 20) and clips to (0, 6, 40, 20).
        var pixelRect = Rectangle.Intersect(
            new Rectangle((int)Math.Round(rect.X), (int)Math.Round(rect.Y),
                Math.Max(1, (int)Math.Round(rect.Width)),
                Math.Max(1, (int)Math.Round(rect.Height))),
            new Rectangle(0, 0, source.Width, source.Height));
        if (pixelRect.Width < 1 || pixelRect.Height < 1)
        {
            return;
        }

        // The session is built from the crop inside `using`, so the cropped bitmap is disposed as
        // soon as the constructor returns.
        using (var cropped = source.Crop(pixelRect))
        {
            _session = new AnnotationSession(cropped);
        }
        // Stores the clipped integer rect, so it can differ from the selection by rounding or by
        // clipped edges.
        _baseFrame = pixelRect;
        // Tool, colour and width are taken from saved settings each time a session starts.
        _tool = AppSettings.Shared.AnnotationTool;
        _color = AppSettings.Shared.AnnotationColor;
        _strokeWidth = AnnotationStyle.ClampStrokeWidth(AppSettings.Shared.AnnotationStrokeWidth);
        // Forces the next `LayoutBars` to rebuild both bars for the new session.
        _verticalMode = InPlaceBarMode.None;
        _horizontalMode = InPlaceBarMode.None;
        if (DemoContent)
        {
            PopulateDemoAnnotations();
        }
    }

    /// <summary>
    /// Drops any open text box without committing it, disposes the session and clears all
    /// annotation drag state. The tool becomes null, and the next session reloads it from settings.
    /// </summary>
    internal void TeardownInPlace()
    {
        RemoveTextBox();
        CloseThicknessPopup();
        CloseColorPopup();
        _session?.Dispose();
        _session = null;
        _draft = null;
        _dragOriginal = null;
        _annotationHandle = null;
        _tool = null;
        _verticalMode = InPlaceBarMode.None;
        _horizontalMode = InPlaceBarMode.None;
        _toolButtons.Clear();
        ReleaseSessionBitmaps();
    }

    /// <summary>
    /// Disposes every cached Win2D copy of session images. Callers use this on device loss and
    /// teardown.
    /// </summary>
    internal void ReleaseSessionBitmaps()
    {
        foreach (var bitmap in _sessionBitmaps.Values)
        {
            bitmap.Dispose();
        }

        _sessionBitmaps.Clear();
    }

    /// <summary>
    /// Returns null when no annotation session exists.
    /// </summary>
    public Imaging.Bitmap? RenderedSelection() => _session?.RenderedImage();

    /// <summary>
    /// Keyed by object identity, so lookups never depend on how `Bitmap` defines equality, and two
    /// equal-looking images keep separate entries.
    /// </summary>
    private readonly Dictionary<Imaging.Bitmap, CanvasBitmap> _sessionBitmaps = new(ReferenceComparer<Imaging.Bitmap>.Instance);

    /// <summary>
    /// Converts a session image to a `CanvasBitmap` once and caches it. A failed conversion is not
    /// cached, so it is retried on the next draw.
    /// </summary>
    private CanvasBitmap? SessionBitmap(Imaging.Bitmap image)
    {
        if (_sessionBitmaps.TryGetValue(image, out var cached))
        {
            return cached;
        }

        var bitmap = Win2dAnnotationDrawingContext.ToCanvasBitmap(_canvas, image);
        if (bitmap is not null)
        {
            _sessionBitmaps[image] = bitmap;
        }
        return bitmap;
    }

    /// <summary>
    /// Draws the session in image pixels through a composed transform. Row vectors apply left to
    /// right: scale by `BaseScale`, offset by the crop origin, then scale to DIPs. Image point (10,
    /// 10) with scale 1, frame (100, 50) and `PixelScale` 2 lands at (55, 30) DIPs. The previous
    /// transform is restored afterwards.
    /// </summary>
    internal void DrawAnnotations(CanvasDrawingSession session)
    {
        if (_session is null)
        {
            return;
        }

        var image = _session.BaseImage;
        if (image.Width < 1 || image.Height < 1)
        {
            return;
        }

        var scale = BaseScale;
        if (scale <= 0)
        {
            return;
        }

        var unit = (float)(1.0 / (PixelScale <= 0 ? 1 : PixelScale));
        var saved = session.Transform;
        session.Transform =
            Matrix3x2.CreateScale((float)scale) *
            Matrix3x2.CreateTranslation(_baseFrame.X, _baseFrame.Y) *
            Matrix3x2.CreateScale(unit);

        // The layer clips to the image rect in image space, so no annotation spills outside the
        // crop.
        var clip = new global::Windows.Foundation.Rect(
            0, 0, image.Width, image.Height);
        using (session.CreateLayer(1.0f, clip))
        {
            // The blurred base is computed once per draw, and only when some annotation is a blur.
            var blurred = _session.Annotations.Any(a => a.Kind == AnnotationKind.Blur) ? _session.BlurredBase() : null;
            var drawing = new Win2dAnnotationDrawingContext(session) { BitmapProvider = SessionBitmap };
            foreach (var annotation in _session.Annotations)
            {
                AnnotationRenderer.Draw(annotation, drawing, image.Height, blurred, image);
            }

            // The draft is drawn after committed annotations, so it appears on top.
            if (_draft is not null)
            {
                AnnotationRenderer.Draw(_draft, drawing, image.Height, blurred, image);
            }

            // Passes 1/`BaseScale` so selection chrome sizes can be converted back from image
            // units.
            DrawAnnotationSelection(session, (float)(1.0 / scale), ChromeScale);
        }

        session.Transform = saved;
    }

    /// <summary>
    /// Sizes are multiplied by unit and `chromeScale`, so they stay constant in DIPs. With
    /// `BaseScale` 1 and `PixelScale` 2, the 1.5 line becomes 3 image pixels, or 1.5 DIPs. The box
    /// is skipped only when both sides are zero, so straight lines still get one.
    /// </summary>
    private void DrawAnnotationSelection(CanvasDrawingSession session, float unit, float chromeScale)
    {
        var selected = _session?.SelectedAnnotation;
        if (selected is null)
        {
            return;
        }

        var bounds = selected.Bounds;
        if (bounds.Width <= 0 && bounds.Height <= 0)
        {
            return;
        }

        var lineWidth = 1.5f * unit * chromeScale;
        session.DrawRectangle(bounds.ToRect(), EditorTheme.Accent, lineWidth);

        var handleSize = 7f * unit * chromeScale;
        foreach (var handle in Annotation.ResizeHandlesFor(selected.Kind))
        {
            var center = selected.LocationOf(handle);
            var rect = new global::Windows.Foundation.Rect(
                center.X - handleSize / 2f,
                center.Y - handleSize / 2f,
                handleSize,
                handleSize);
            session.FillRectangle(rect, Microsoft.UI.Colors.White);
            session.DrawRectangle(rect, EditorTheme.Accent, lineWidth);
        }
    }

    /// <summary>
    /// Native handle matching the current overlay cursor, read from `CursorShapes`.
    /// </summary>
    public nint CursorHandle => CursorShapes[CurrentCursor];

    /// <summary>
    /// Commits text and closes popups first, so nothing pending survives a new gesture. In window
    /// mode before a pick, a click selects the candidate window and goes no further. Otherwise the
    /// priority is: selection handle, then annotation editing inside an active session, then moving
    /// a selection without a session, then a new selection.
    /// </summary>
    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        CommitText();
        CloseThicknessPopup();
        CloseColorPopup();
        var local = ToLocal(e.GetCurrentPoint(_canvas).Position);
        var global = ToGlobal(local);

        if (IsWindowMode && !_windowPicked)
        {
            if (HitTestCandidate(global) is { } window)
            {
                _selection.SetRect(SelectionHandleMath.LocalRectFromGlobal(window.Bounds, _display.Bounds));
                _windowPicked = true;
                InitiateInPlace();
                SyncOverlay();
                Invalidate();
            }

            return;
        }

        // Capture keeps moves and the release arriving even if the pointer leaves the input
        // surface.
        TryCapturePointer(e.Pointer);
        _dragOriginGlobal = global;

        if (HasSelection)
        {
            // Handles are checked before annotations, so the selection edges stay draggable while
            // annotating. Resizing goes through `BeginSelectionChange`, which discards the session
            // and its annotations.
            if (SelectionHandleMath.HandleAt(local, _selection.Rect, HandleTolerance) is { } handle)
            {
                BeginSelectionChange(Interaction.ResizeSelection);
                _dragHandle = handle;
                return;
            }
        }

        if (IsInPlaceActive && _selection.Rect.Contains(local))
        {
            // The annotation path sets the drag flag itself, because it does not go through
            // `BeginSelectionChange`.
            _isDragging = true;
            BeginAnnotationInteraction(local);
            return;
        }

        if (HasSelection && _selection.Rect.Contains(local) && !IsInPlaceActive)
        {
            BeginSelectionChange(Interaction.MoveSelection);
            return;
        }

        // Any other press starts a fresh rect. This also tears down an existing session, including
        // presses outside the selection.
        BeginSelectionChange(Interaction.CreateSelection);
        _selection.BeginAt(local);
    }

    /// <summary>
    /// Hover in window mode only tracks candidates. During a drag each move updates geometry and
    /// raises `SelectionChanged`, annotation drags included. Otherwise it only updates the cursor.
    /// </summary>
    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var local = ToLocal(e.GetCurrentPoint(_canvas).Position);
        var global = ToGlobal(local);

        if (IsWindowMode && !_windowPicked)
        {
            UpdateHoveredWindow(global);
            return;
        }

        if (_isDragging)
        {
            ApplyDrag(local, global);
            SelectionChanged?.Invoke();
            Invalidate();
            return;
        }

        UpdateHoverCursor(local);
    }

    /// <summary>
    /// Releases capture, then ends the drag. `RefocusTextEntry` returns focus to a text box opened
    /// by this press, so the pointer interaction does not leave focus on the overlay.
    /// </summary>
    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        TryReleasePointerCapture(e.Pointer);

        if (IsWindowMode && !_windowPicked)
        {
            UpdateHoveredWindow(ToGlobal(ToLocal(e.GetCurrentPoint(_canvas).Position)));
            return;
        }

        EndDrag();
        RefocusTextEntry();
    }

    /// <summary>
    /// Any selection change invalidates the crop, so the session is torn down first. Only move and
    /// resize need the starting rect; creation starts from the press point.
    /// </summary>
    private void BeginSelectionChange(Interaction mode)
    {
        TeardownInPlace();
        _mode = mode;
        _isDragging = true;
        if (mode != Interaction.CreateSelection)
        {
            _dragOriginRect = _selection.Rect;
            _hasDragOriginRect = true;
        }
        HideBars();
        Invalidate();
    }

    /// <summary>
    /// Reads the mode before clearing it, then finishes the gesture. A click with no drag creates a
    /// rect under 1 px, which is discarded. `InitiateInPlace` does nothing while a session exists,
    /// so after an annotation drag this only refreshes the bars and the canvas.
    /// </summary>
    private void EndDrag()
    {
        var creating = _mode == Interaction.CreateSelection;
        var annotating = _mode is Interaction.DrawAnnotation or Interaction.MoveAnnotation or Interaction.ResizeAnnotation;
        _isDragging = false;
        _hasDragOriginRect = false;
        _mode = Interaction.None;

        if (annotating)
        {
            EndAnnotationDrag();
        }

        if (creating)
        {
            var rect = _selection.Rect;
            if (rect.Width < 1 || rect.Height < 1)
            {
                _selection.Reset();
            }
        }

        InitiateInPlace();
        SelectionChanged?.Invoke();
        SyncOverlay();
        Invalidate();
    }

    /// <summary>
    /// Applies the current pointer position to whichever interaction `_mode` holds. `None` does
    /// nothing.
    /// </summary>
    private void ApplyDrag(PointF local, PointF global)
    {
        switch (_mode)
        {
            case Interaction.CreateSelection:
                _selection.UpdateTo(local);
                break;
            case Interaction.MoveSelection when _hasDragOriginRect:
            {
                // The offset is taken from the drag start and applied to the rect saved at press
                // time. The move does not accumulate rounding from step to step. The rect is
                // display-local, so it is kept inside the display's own size, not its desktop bounds.
                var delta = new PointF(global.X - _dragOriginGlobal.X, global.Y - _dragOriginGlobal.Y);
                _selection.SetRect(TranslateKeepingInside(_dragOriginRect, delta, new RectangleF(PointF.Empty, _display.Bounds.Size)));
                break;
            }
            // Resizes the press-time rect by the dragged handle to the current point, so each step
            // is independent of the previous one.
            case Interaction.ResizeSelection when _hasDragOriginRect:
                _selection.SetRect(SelectionHandleMath.Resized(_dragOriginRect, _dragHandle, local));
                break;
            case Interaction.DrawAnnotation:
            case Interaction.MoveAnnotation:
            case Interaction.ResizeAnnotation:
                ApplyAnnotationDrag(local);
                break;
        }
    }

    /// <summary>
    /// Clamps the moved rect so it stays inside the bounds. On a 1920-wide display a 400-wide rect
    /// stops at x = 1520. `Math.Max` pins a rect wider than the bounds to the left edge instead of
    /// inverting the clamp range.
    /// </summary>
    private static RectangleF TranslateKeepingInside(RectangleF original, PointF delta, RectangleF bounds)
    {
        var x = Math.Clamp(original.X + delta.X, bounds.Left, Math.Max(bounds.Left, bounds.Right - original.Width));
        var y = Math.Clamp(original.Y + delta.Y, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - original.Height));
        return new RectangleF(x, y, original.Width, original.Height);
    }

    /// <summary>
    /// Capture errors are logged and the drag continues without capture.
    /// </summary>
    private void TryCapturePointer(Microsoft.UI.Xaml.Input.Pointer pointer)
    {
        try
        {
            _input.CapturePointer(pointer);
        }
        catch (Exception ex)
        {
            AppLog.Write("overlay.capture-pointer", ex);
        }
    }

    private void TryReleasePointerCapture(Microsoft.UI.Xaml.Input.Pointer pointer)
    {
        try
        {
            _input.ReleasePointerCapture(pointer);
        }
        catch (Exception ex)
        {
            AppLog.Write("overlay.release-pointer", ex);
        }
    }

    /// <summary>
    /// Chooses the hover cursor in the same priority as a press. The top and bottom middle handles
    /// show a vertical arrow; every other handle, corners included, shows a horizontal one.
    /// </summary>
    private void UpdateHoverCursor(PointF local)
    {
        if (HasSelection && SelectionHandleMath.HandleAt(local, _selection.Rect, HandleTolerance) is { } handle)
        {
            ApplyCursor(handle == SelectionHandle.TopMid || handle == SelectionHandle.BottomMid
                ? OverlayCursor.SizeVertical
                : OverlayCursor.SizeHorizontal);
            return;
        }

        if (!HasSelection)
        {
            ApplyCursor(OverlayCursor.Cross);
            return;
        }

        if (!_selection.Rect.Contains(local))
        {
            ApplyCursor(OverlayCursor.Cross);
            return;
        }

        if (!IsInPlaceActive)
        {
            ApplyCursor(OverlayCursor.Hand);
            return;
        }

        ApplyCursor(AnnotationCursor(local));
    }

    /// <summary>
    /// A handle of the selected annotation shows a cross, and an annotation body shows a hand.
    /// Empty space shows the cursor of the active tool, or the default one with no tool.
    /// </summary>
    private OverlayCursor AnnotationCursor(PointF local)
    {
        var point = ToImage(local);
        if (_session?.SelectedAnnotation is { } selected)
        {
            if (AnnotationHandleAt(selected, point) is not null)
            {
                return OverlayCursor.Cross;
            }

            if (selected.Contains(point))
            {
                return OverlayCursor.Hand;
            }
        }

        if (_session?.AnnotationAt(point) is not null)
        {
            return OverlayCursor.Hand;
        }

        return _tool switch
        {
            null => OverlayCursor.Default,
            AnnotationTool.Text => OverlayCursor.Text,
            _ => OverlayCursor.Cross
        };
    }

    /// <summary>
    /// Records the cursor for `CursorHandle` and applies the matching input cursor to the surface.
    /// </summary>
    private void ApplyCursor(OverlayCursor cursor)
    {
        CurrentCursor = cursor;
        _input.ApplyCursor(InputCursors[cursor]);
    }

    /// <summary>
    /// `Default` and any value not listed map to the arrow shape.
    /// </summary>
    private static Microsoft.UI.Input.InputSystemCursorShape ShapeFor(OverlayCursor cursor) => cursor switch
    {
        OverlayCursor.Cross => Microsoft.UI.Input.InputSystemCursorShape.Cross,
        OverlayCursor.Hand => Microsoft.UI.Input.InputSystemCursorShape.Hand,
        OverlayCursor.Move => Microsoft.UI.Input.InputSystemCursorShape.SizeAll,
        OverlayCursor.SizeHorizontal => Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast,
        OverlayCursor.SizeVertical => Microsoft.UI.Input.InputSystemCursorShape.SizeNorthSouth,
        OverlayCursor.Text => Microsoft.UI.Input.InputSystemCursorShape.IBeam,
        _ => Microsoft.UI.Input.InputSystemCursorShape.Arrow
    };

    private void UpdateHoveredWindow(PointF global)
    {
        var hit = HitTestCandidate(global);
        SetHovered(hit?.Handle ?? 0);
    }

    /// <summary>
    /// Returns the first candidate containing the point, in list order, or null.
    /// </summary>
    private WindowCandidate? HitTestCandidate(PointF global)
    {
        foreach (var candidate in Candidates)
        {
            if (candidate.Bounds.Contains(global))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Redraws only when the hovered window changes, not on every pointer move.
    /// </summary>
    private void SetHovered(nint handle)
    {
        if (handle == HoveredWindow)
        {
            return;
        }

        HoveredWindow = handle;
        Invalidate();
    }

    /// <summary>
    /// Keys from the text box bubble up here, so they are ignored while it exists; typed letters
    /// must not trigger shortcuts or cancel. Configured in-place shortcuts run first. Ctrl+Enter
    /// must precede plain Enter, because `switch` cases are tried in order.
    /// </summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_textBox is not null)
        {
            return;
        }

        if (HandleInPlaceKey(e))
        {
            return;
        }

        switch (e.Key)
        {
            case Windows.System.VirtualKey.Escape:
                e.Handled = true;
                Cancelled?.Invoke();
                break;
            case Windows.System.VirtualKey.Enter when ControlDown():
                e.Handled = true;
                if (HasSelection)
                {
                    ShareRequested?.Invoke();
                }
                break;
            case Windows.System.VirtualKey.Enter:
                e.Handled = true;
                Confirm();
                break;
            case Windows.System.VirtualKey.C when ControlDown():
                e.Handled = true;
                if (HasSelection)
                {
                    CopyRequested?.Invoke();
                }
                break;
            case Windows.System.VirtualKey.S when ControlDown():
                e.Handled = true;
                if (HasSelection)
                {
                    SaveRequested?.Invoke();
                }
                break;
        }
    }

    /// <summary>
    /// Returns true when the key was consumed. Configured editor actions are tried first. After
    /// that, an unmodified key whose character maps to a tool in the vertical set selects that
    /// tool. It does nothing without a session or while text is being typed.
    /// </summary>
    internal bool HandleInPlaceKey(KeyRoutedEventArgs e)
    {
        if (_textBox is not null || _session is null)
        {
            return false;
        }

        if (EditorShortcuts.Action((int)e.Key, KeyboardState.Modifiers(), AppSettings.Shared) is { } action)
        {
            e.Handled = true;
            switch (action)
            {
                case EditorShortcutKind.Undo:
                    Undo();
                    break;
                case EditorShortcutKind.Redo:
                    Redo();
                    break;
                case EditorShortcutKind.DeleteSelection:
                    DeleteSelected();
                    break;
                case EditorShortcutKind.Copy:
                    if (HasSelection)
                    {
                        CopyRequested?.Invoke();
                    }
                    break;
                case EditorShortcutKind.Save:
                    if (HasSelection)
                    {
                        SaveRequested?.Invoke();
                    }
                    break;
                case EditorShortcutKind.Share:
                    if (HasSelection)
                    {
                        ShareRequested?.Invoke();
                    }
                    break;
                case EditorShortcutKind.CloseOverlay:
                    Cancelled?.Invoke();
                    break;
            }

            return true;
        }

        // Keys with no character cannot be tool shortcuts.
        if (KeyboardShortcut.CharacterFor((int)e.Key)?.ToLowerInvariant() is not { } character)
        {
            return false;
        }

        if (KeyboardState.Modifiers() != ShortcutModifiers.None)
        {
            return false;
        }

        if (AppSettingsToolShortcuts.ToolForKeyCharacter(AppSettings.Shared, character) is not { } tool ||
            !InPlaceSpec.VerticalTools.Contains(tool))
        {
            return false;
        }

        e.Handled = true;
        SelectTool(tool);
        return true;
    }

    internal static bool ControlDown() => KeyboardState.IsDown(Windows.System.VirtualKey.Control);

    /// <summary>
    /// Only one popup shows at a time. The colour popup is built once and reused, then placed
    /// relative to the horizontal bar.
    /// </summary>
    private void ShowColorPopup()
    {
        CloseThicknessPopup();
        if (_colorPopup is null)
        {
            _colorPopup = BuildColorPopup();
            _root.Children.Add(_colorPopup);
        }

        PositionPopup(_colorPopup, ColorPopupWidth, ColorPopupHeight);
        _colorPopup.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Colour changes convert 0–255 channels to 0–1, so 128 becomes about 0.502. The new colour is
    /// saved to settings, applied to the selected annotation and shown on the style button.
    /// </summary>
    private Border BuildColorPopup()
    {
        var picker = new ColorPicker
        {
            Color = EditorTheme.ToColor(_color),
            IsAlphaEnabled = true,
            IsAlphaSliderVisible = true,
            IsAlphaTextInputVisible = true,
            IsColorSliderVisible = true,
            IsColorChannelTextInputVisible = false,
            IsHexInputVisible = true,
            IsMoreButtonVisible = false,
            ColorSpectrumShape = ColorSpectrumShape.Box,
            Width = 300,
            Height = 360
        };
        picker.ColorChanged += (_, args) =>
        {
            var c = args.NewColor;
            _color = new AnnotationColor(c.R / 255.0, c.G / 255.0, c.B / 255.0, c.A / 255.0);
            AppSettings.Shared.AnnotationColorHex = _color.HexString;
            ApplyStyleToSelection();
            RefreshBarState();
            Invalidate();
        };

        return new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(10),
            Background = EditorTheme.Brush(WUColor.FromArgb(240, 28, 28, 30)),
            BorderBrush = EditorTheme.Brush(EditorTheme.PanelStroke),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Child = picker,
            IsTabStop = false
        };
    }

    private void CloseColorPopup()
    {
        if (_colorPopup is not null)
        {
            _colorPopup.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A second click on the thickness button closes its popup. Otherwise the colour popup closes,
    /// the slider syncs to the current width, and the popup is placed and shown.
    /// </summary>
    private void ToggleThicknessPopup()
    {
        if (_thicknessPopup is { Visibility: Visibility.Visible })
        {
            CloseThicknessPopup();
            return;
        }

        CloseColorPopup();
        if (_thicknessPopup is null)
        {
            _thicknessPopup = BuildThicknessPopup();
            _root.Children.Add(_thicknessPopup);
        }

        SyncThicknessControls();
        PositionPopup(_thicknessPopup, ThicknessPopupWidth, ThicknessPopupHeight);
        _thicknessPopup.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The slider runs 2–60 in whole steps. Each change is clamped, saved to settings, shown as a
    /// whole number and applied to the selected annotation.
    /// </summary>
    private Border BuildThicknessPopup()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };

        _thicknessSlider = new Slider
        {
            Minimum = 2,
            Maximum = 60,
            StepFrequency = 1,
            Width = 120,
            VerticalAlignment = VerticalAlignment.Center
        };
        _thicknessSlider.ValueChanged += (_, args) =>
        {
            _strokeWidth = AnnotationStyle.ClampStrokeWidth(args.NewValue);
            AppSettings.Shared.AnnotationStrokeWidth = _strokeWidth;
            if (_thicknessLabel is not null)
            {
                _thicknessLabel.Text = _strokeWidth.ToString("0");
            }
            ApplyStyleToSelection();
            Invalidate();
        };

        _thicknessLabel = new TextBlock
        {
            Width = 30,
            TextAlignment = Microsoft.UI.Xaml.TextAlignment.Right,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = EditorTheme.Brush(EditorTheme.SecondaryText)
        };

        panel.Children.Add(_thicknessSlider);
        panel.Children.Add(_thicknessLabel);

        return new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(10),
            Background = EditorTheme.Brush(WUColor.FromArgb(240, 28, 28, 30)),
            BorderBrush = EditorTheme.Brush(EditorTheme.PanelStroke),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Child = panel,
            IsTabStop = false
        };
    }

    /// <summary>
    /// The slider is written only when it differs by more than 0.001, so a sync with no real change
    /// raises no `ValueChanged`.
    /// </summary>
    private void SyncThicknessControls()
    {
        if (_thicknessSlider is not null && Math.Abs(_thicknessSlider.Value - _strokeWidth) > 0.001)
        {
            _thicknessSlider.Value = _strokeWidth;
        }
        if (_thicknessLabel is not null)
        {
            _thicknessLabel.Text = _strokeWidth.ToString("0");
        }
    }

    private void CloseThicknessPopup()
    {
        if (_thicknessPopup is not null)
        {
            _thicknessPopup.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Places a popup above the toolbar, or below it when less than 8 DIPs would remain above. With
    /// the bar at top 500, a 58-high popup goes to 434. With the bar at 40 the result would be −26,
    /// so it moves below the bar. A popup taller than the root minus 16 is pinned at top 8.
    /// </summary>
    private void PositionPopup(FrameworkElement popup, double width, double height)
    {
        var rootW = ActualWidth > 0 ? ActualWidth : _display.DipWidth;
        var rootH = ActualHeight > 0 ? ActualHeight : _display.DipHeight;

        popup.Width = width;
        popup.Height = height;

        var barLeft = _horizontalBar.Margin.Left;
        var barTop = _horizontalBar.Margin.Top;
        var barH = _horizontalBar.Height > 0 ? _horizontalBar.Height : InPlaceSpec.BarThickness;

        // Prefer above the toolbar; fall back to below, clamped to the display.
        var top = barTop - height - PopupGap;
        if (top < 8)
        {
            top = barTop + barH + PopupGap;
        }
        var maxTop = rootH - height - 8;
        top = maxTop >= 8 ? Math.Clamp(top, 8, maxTop) : 8;

        // Follows the bar's left edge, kept 8 DIPs from both sides of the root.
        var left = Math.Clamp(barLeft, 8, Math.Max(8, rootW - width - 8));
        popup.Margin = new Thickness(left, top, 0, 0);
    }

    /// <summary>
    /// Opens an inline text box at the press point. The 32-px image font becomes 32 × `BaseScale` /
    /// `PixelScale` DIPs, so 16 at scale 2. The image-space entry origin is mapped to DIPs and its
    /// vertical position snapped to device pixels, so glyphs line up with the later rendered
    /// annotation.
    /// </summary>
    private void BeginTextEntry(PointF local)
    {
        RemoveTextBox();
        var start = ToImage(local);
        var entry = TextMetrics.EntryOrigin(start, 32);
        _textBaseline = TextMetrics.Baseline(entry, 32);
        var physScale = PixelScale <= 0 ? 1 : PixelScale;
        var imgScale = BaseScale;
        var fontDip = 32 * imgScale / physScale;
        var screenX = (entry.X * imgScale + _baseFrame.X) / physScale;
        var screenY = (entry.Y * imgScale + _baseFrame.Y) / physScale;
        screenY = SnapToDevice(screenY, physScale) +
                  SnapToDevice(TextMetrics.EntryTextOffset(fontDip), physScale);
        var rootW = ActualWidth > 0 ? ActualWidth : _display.DipWidth;
        var box = new TextBox
        {
            Width = TextMetrics.EntryWidth(rootW, screenX, 8),
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
            FontSize = fontDip,
            AcceptsReturn = false,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap,
            Foreground = EditorTheme.Brush(EditorTheme.ToColor(_color)),
            Background = EditorTheme.Brush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            CornerRadius = new CornerRadius(0),
            VerticalContentAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(screenX, screenY, 0, 0),
            IsTabStop = true
        };
        UseChromeFreeTheme(box, EditorTheme.ToColor(_color));
        box.KeyDown += OnTextKeyDown;
        // Focus loss schedules a check instead of committing at once, because focus may return to
        // the box.
        box.LostFocus += (_, _) => ScheduleTextFocusCheck(box);
        box.TextChanged += (_, _) => HideClearButton(box);

        _textBox = box;
        _root.Children.Add(box);
        // The template exists only after load, so the clear button is hidden and focus requested
        // then.
        box.Loaded += (_, _) =>
        {
            HideClearButton(box);
            ScheduleTextFocus(box);
        };
    }

    /// <summary>Keeps the WinUI text control chrome-free so native cursor aligns with glyphs.</summary>
    private static void UseChromeFreeTheme(TextBox box, WUColor foreground)
    {
        var none = EditorTheme.Brush(Microsoft.UI.Colors.Transparent);
        var text = EditorTheme.Brush(foreground);
        // Every background and border state is transparent, and every foreground state uses the
        // annotation colour.
        foreach (var key in new[]
                 {
                     "TextControlBackground", "TextControlBackgroundPointerOver",
                     "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
                     "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
                     "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled"
                 })
        {
            box.Resources[key] = none;
        }

        foreach (var key in new[]
                 {
                     "TextControlForeground", "TextControlForegroundPointerOver",
                     "TextControlForegroundFocused", "TextControlForegroundDisabled"
                 })
        {
            box.Resources[key] = text;
        }

        // Zero border, padding and minimum height keep the text origin at the box's margin.
        var zeroThickness = new Thickness(0);
        box.Resources["TextControlBorderThemeThickness"] = zeroThickness;
        box.Resources["TextControlBorderThemeThicknessFocused"] = zeroThickness;
        box.Resources["TextControlThemePadding"] = zeroThickness;
        box.Resources["TextControlThemeMinHeight"] = 0d;
    }

    /// <summary>
    /// Rounds a DIP value to a whole physical pixel. 10.3 at scale 1.5 gives 15.45, rounded to 15,
    /// back to 10.
    /// </summary>
    private static double SnapToDevice(double value, double scale) =>
        scale <= 0 ? value : Math.Round(value * scale) / scale;

    /// <summary>
    /// Walks the whole visual tree breadth-first and disables every button named `DeleteButton`. It
    /// runs after load and on each text change.
    /// </summary>
    private static void HideClearButton(TextBox box)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(box);
        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is Button { Name: "DeleteButton" } clearButton)
                {
                    clearButton.Visibility = Visibility.Collapsed;
                    clearButton.Opacity = 0;
                    clearButton.IsHitTestVisible = false;
                    clearButton.IsTabStop = false;
                }

                queue.Enqueue(child);
            }
        }
    }

    private void RefocusTextEntry()
    {
        if (_textBox is not { } box)
        {
            return;
        }

        ScheduleTextFocus(box);
    }

    /// <summary>
    /// Focus is deferred to the dispatcher so it happens after the current input has been handled.
    /// It is skipped if the box has since been replaced or removed.
    /// </summary>
    private void ScheduleTextFocus(TextBox box)
    {
        var queue = DispatcherQueue.GetForCurrentThread();
        if (queue is null)
        {
            _ = box.Focus(FocusState.Programmatic);
            return;
        }

        queue.TryEnqueue(() =>
        {
            if (_textBox == box)
            {
                _ = box.Focus(FocusState.Programmatic);
            }
        });
    }

    /// <summary>
    /// Commits only if, after queued input settles, this box is still current and still unfocused.
    /// </summary>
    private void ScheduleTextFocusCheck(TextBox box)
    {
        var queue = DispatcherQueue.GetForCurrentThread();
        if (queue is null)
        {
            CommitText();
            return;
        }

        queue.TryEnqueue(() =>
        {
            if (_textBox != box)
            {
                return;
            }

            if (box.FocusState == FocusState.Unfocused)
            {
                CommitText();
            }
        });
    }

    /// <summary>
    /// Escape discards the text and Enter commits it. Both then clear the tool.
    /// </summary>
    private void OnTextKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            RemoveTextBox();
            SelectTool(null);
            return;
        }

        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            CommitText();
            SelectTool(null);
        }
    }

    /// <summary>
    /// The field is cleared before removing the box, so a re-entrant call caused by the removal
    /// returns early. Text is trimmed, and whitespace-only input is dropped. The committed
    /// annotation uses font size 32, the same image-pixel size the entry box was sized from.
    /// </summary>
    private void CommitText()
    {
        if (_textBox is null)
        {
            return;
        }

        var box = _textBox;
        _textBox = null;

        if (box.Parent is Microsoft.UI.Xaml.Controls.Panel parent)
        {
            parent.Children.Remove(box);
        }

        var text = box.Text?.Trim();
        if (!string.IsNullOrEmpty(text) && _session is not null)
        {
            var annotation = new Annotation(AnnotationKind.Text, [_textBaseline])
            {
                Color = _color,
                StrokeWidth = _strokeWidth,
                Text = text,
                FontSize = 32
            };
            _session.Add(annotation);
            _session.Select(annotation.Id);
        }

        // The Text tool is cleared even when nothing was committed.
        if (_tool == AnnotationTool.Text)
        {
            _tool = null;
        }
        RefreshBarState();
        Invalidate();
    }

    /// <summary>
    /// Removes the box without creating an annotation.
    /// </summary>
    private void RemoveTextBox()
    {
        if (_textBox is null)
        {
            return;
        }

        var box = _textBox;
        _textBox = null;
        if (box.Parent is Microsoft.UI.Xaml.Controls.Panel parent)
        {
            parent.Children.Remove(box);
        }
    }

    /// <summary>
    /// Kind of pointer drag in progress. `None` makes drag moves do nothing.
    /// </summary>
    private enum Interaction
    {
        None,
        CreateSelection,
        MoveSelection,
        ResizeSelection,
        DrawAnnotation,
        MoveAnnotation,
        ResizeAnnotation
    }

    /// <summary>
    /// Equality by reference and hashes from the runtime identity hash, for keying dictionaries by
    /// object identity.
    /// </summary>
    private sealed class ReferenceComparer<T> : IEqualityComparer<T>
        where T : class
    {
        public static readonly ReferenceComparer<T> Instance = new();
        public bool Equals(T? left, T? right) => ReferenceEquals(left, right);
        public int GetHashCode(T value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }
}
