/*
 * Editor tools the user can pick; the in-place bar leaves out Crop.
 */
namespace Talvivex.Settings;

public enum AnnotationTool
{
    Pen,
    Arrow,
    Rectangle,
    Ellipse,
    Text,
    Blur,
    Crop,
    Line,
    Highlight,
    Pixelate,
}
