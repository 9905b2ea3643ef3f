namespace DiagnosticFacile;

/// <summary>
/// Ce que le SDK Windows Forms de .NET 6 et plus génère ; écrit à la main pour net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
