/*
 * Immutable value holding a selection's position, size and resize flags.
 */
namespace BribeTor;

/// <summary>
/// Record struct compares by value across all seven fields.
/// </summary>
public readonly record struct DrawingSelectionGeometry(
    double X,
    double Y,
    double Width,
    double Height,
    bool CanResizeWidth,
    bool CanResizeHeight,
    bool KeepsAspectRatio);
