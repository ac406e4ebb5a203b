using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace BribeTor;

/// <summary>
/// The studio's icon, logos and wordmark. No artwork ships with the program, so each is drawn
/// plainly in code; callers own and dispose what they receive.
/// </summary>
internal static class Branding
{
    private static readonly Color Teal = Color.FromArgb(8, 119, 101);
    private static readonly Color Ink = Color.FromArgb(24, 33, 45);

    public static Icon CreateIcon()
    {
        using Bitmap bitmap = new(32, 32);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using SolidBrush fill = new(Teal);
            graphics.FillEllipse(fill, 1, 1, 30, 30);
            DrawCentred(graphics, "M", new RectangleF(0, 0, 32, 32), 15, Color.White);
        }
        // FromHandle does not own the handle, so the icon is copied into one that owns its data.
        using Icon borrowed = Icon.FromHandle(bitmap.GetHicon());
        return (Icon)borrowed.Clone();
    }

    public static Bitmap CreateMachineLogo(StudioMachine machine) =>
        DrawText(machine == StudioMachine.Metalmaster ? "METALMASTER" : "RENDALIN", new Size(320, 74),
            machine == StudioMachine.Metalmaster ? Ink : Teal);

    public static Image CreateLogo(bool light) => DrawText("MarkStudio", new Size(270, 74), light ? Color.White : Ink);

    /// <summary>The studio's name on the dark masthead.</summary>
    public static Control CreateStudioWordmark(Size size) => new Label
    {
        Text = "MarkStudio",
        Size = size,
        ForeColor = Color.White,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", size.Height * 0.45f, FontStyle.Bold, GraphicsUnit.Pixel),
        TextAlign = ContentAlignment.MiddleLeft,
        AccessibleName = "MarkStudio",
        Margin = Padding.Empty,
    };

    private static Bitmap DrawText(string text, Size size, Color color)
    {
        Bitmap bitmap = new(size.Width, size.Height);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);
        DrawCentred(graphics, text, new RectangleF(0, 0, size.Width, size.Height), size.Height * 0.42f, color);
        return bitmap;
    }

    private static void DrawCentred(Graphics graphics, string text, RectangleF area, float pixels, Color color)
    {
        graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
        using Font font = new("Segoe UI", pixels, FontStyle.Bold, GraphicsUnit.Pixel);
        using SolidBrush brush = new(color);
        using StringFormat format = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString(text, font, brush, area, format);
    }
}
