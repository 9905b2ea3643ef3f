/*
 * Starts the Windows Forms application and shows errors on the UI thread in a message box. It runs
 * one of two technical modes when the first argument asks for it, or else opens the main window.
 */
namespace DiagnosticFacile;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.ThreadException += (_, e) => MessageBox.Show(
            "Une erreur est arrivée :\n\n" + e.Exception.Message,
            "Diagnostic Facile", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // Both technical modes need a second argument; "/apercu" or "/essai" alone opens the
        // normal window.
        if (args.Length >= 2 && args[0] == "/apercu")
        {
            // Mode technique : aperçu de la fenêtre
            FenetrePrincipale.Apercu(args[1]);
            return;
        }
        if (args.Length >= 2 && args[0] == "/essai")
        {
            // Mode technique pour vérifier l'essai
            Essai.Lancer(args[1]);
            return;
        }
        Application.Run(new FenetrePrincipale(false));
    }
}
