namespace BribeTor;

public sealed partial class DrawingDocument
{
    public static DrawingDocument ImportSvg(string path) => throw new NotImplementedException();

    public void ExportSvg(string path, double widthMm, double heightMm) => throw new NotImplementedException();
}
