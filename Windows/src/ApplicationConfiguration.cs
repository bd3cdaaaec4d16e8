/// <summary>Initializes WinForms processes that omit generated application configuration.</summary>
static class ApplicationConfiguration
{
    /// <summary>Applies modern Windows defaults.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any window or control is created, or WinForms throws
        // InvalidOperationException.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
