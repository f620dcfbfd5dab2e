using System.Drawing;
using Bitmap = Talvivex.Imaging.Bitmap;

namespace Talvivex.Annotations;

/// <summary>
/// The in-place editor's annotations over one captured image: the list in drawing order, the
/// selection, undo and redo, the blurred copy blur annotations draw from, and the final render.
/// </summary>
public sealed class AnnotationSession : IDisposable
{
    /// <summary>Blur strength of blur annotations, in image pixels.</summary>
    public const double BlurRadius = 18;

    private readonly List<Annotation> _annotations = new();
    /// <summary>Whole-list snapshots; annotations are copied in, so later edits never reach them.</summary>
    private readonly Stack<List<Annotation>> _undo = new();
    private readonly Stack<List<Annotation>> _redo = new();
    /// <summary>The state before the current gesture, pushed once the gesture first changes something.</summary>
    private List<Annotation>? _gestureStart;
    private Guid? _selectedId;
    private Bitmap? _blurred;

    /// <summary>Keeps its own copy of <paramref name="baseImage"/>: the caller disposes the original at once.</summary>
    public AnnotationSession(Bitmap baseImage)
    {
        ArgumentNullException.ThrowIfNull(baseImage);
        BaseImage = baseImage.Clone();
    }

    public Bitmap BaseImage { get; }

    /// <summary>In drawing order: later annotations paint over earlier ones.</summary>
    public IReadOnlyList<Annotation> Annotations => _annotations;

    /// <summary>Null when nothing is selected or the selected annotation is gone (deleted or undone).</summary>
    public Annotation? SelectedAnnotation => _selectedId is { } id ? _annotations.Find(annotation => annotation.Id == id) : null;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public void Select(Guid? id) => _selectedId = id;

    public void Add(Annotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        Checkpoint();
        _annotations.Add(annotation);
    }

    /// <summary>
    /// Puts <paramref name="annotation"/> in place of the one with its Id. Takes no checkpoint:
    /// a gesture takes one through <see cref="BeginGeometryChange"/> before its many replaces.
    /// </summary>
    public void Replace(Annotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        var index = _annotations.FindIndex(existing => existing.Id == annotation.Id);
        if (index < 0) return;
        if (_gestureStart is { } start)
        {
            _undo.Push(start);
            _redo.Clear();
            _gestureStart = null;
        }
        _annotations[index] = annotation;
    }

    /// <summary>
    /// The one undo step a move or resize gesture needs, taken before it changes anything. It only
    /// joins the history when a replace follows, so a press that merely selects leaves no step.
    /// </summary>
    public void BeginGeometryChange() => _gestureStart = Snapshot();

    /// <summary>Removes the selected annotation; false when nothing is selected.</summary>
    public bool DeleteSelected()
    {
        if (SelectedAnnotation is not { } selected) return false;
        Checkpoint();
        _annotations.Remove(selected);
        _selectedId = null;
        return true;
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(Snapshot());
        Restore(_undo.Pop());
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(Snapshot());
        Restore(_redo.Pop());
    }

    /// <summary>The topmost annotation under <paramref name="point"/>, or null.</summary>
    public Annotation? AnnotationAt(PointF point)
    {
        for (var index = _annotations.Count - 1; index >= 0; index--)
        {
            if (_annotations[index].Contains(point)) return _annotations[index];
        }
        return null;
    }

    /// <summary>The base image blurred, made on first use and kept until the session ends.</summary>
    public Bitmap BlurredBase() => _blurred ??= BaseImage.Blurred(BlurRadius);

    /// <summary>A new bitmap of the base with every annotation drawn on it, owned by the caller; null when the image is too large to render.</summary>
    public Bitmap? RenderedImage()
    {
        // The blurred copy is costly, so it is only made when a blur annotation will read it;
        // otherwise the base stands in and is never drawn from.
        var blurred = _annotations.Any(annotation => annotation.Kind == AnnotationKind.Blur) ? BlurredBase() : BaseImage;
        return AnnotationRaster.Render(BaseImage, _annotations, blurred);
    }

    public void Dispose()
    {
        BaseImage.Dispose();
        _blurred?.Dispose();
    }

    private void Checkpoint()
    {
        _gestureStart = null;
        _undo.Push(Snapshot());
        _redo.Clear();
    }

    private List<Annotation> Snapshot() => _annotations.Select(annotation => annotation.Clone()).ToList();

    private void Restore(List<Annotation> snapshot)
    {
        _gestureStart = null;
        _annotations.Clear();
        _annotations.AddRange(snapshot);
    }
}
