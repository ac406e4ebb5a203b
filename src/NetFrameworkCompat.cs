namespace BribeTor;

/// <summary>
/// Newer framework members that net48 lacks and the Polyfill package does not cover, so the
/// files can call them as written.
/// </summary>
internal static class NetFrameworkCompat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    private static readonly Lazy<int> ScreenDpi = new(() =>
    {
        using Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(graphics.DpiX);
    });

    /// <summary>
    /// The display's DPI for a control. Mono's Windows Forms has no Control.DeviceDpi, so the
    /// screen's DPI is read once; the canvas asks on every paint and pointer move.
    /// </summary>
    public static int DisplayDpi(this Control control) => ScreenDpi.Value;
}

/// <summary>The application's start-up settings, which newer SDKs generate.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
