internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any form is created; text then renders with GDI instead of GDI+.
        Application.SetCompatibleTextRenderingDefault(false);
        // System DPI awareness is declared in app.manifest, the .NET Framework way.
    }
}
