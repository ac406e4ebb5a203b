/*
 * Rectangle given by its edges; IsValid needs finite values with Right at least Left and Bottom at
 * least Top.
 */
namespace BribeTor;

internal readonly record struct DrawingResizeBounds(
    double Left,
    double Top,
    double Right,
    double Bottom)
{
    internal double Width => Right - Left;
    internal double Height => Bottom - Top;
    internal bool IsValid =>
        double.IsFinite(Left) && double.IsFinite(Top) &&
        double.IsFinite(Width) && double.IsFinite(Height) && Width >= 0 && Height >= 0;
}
