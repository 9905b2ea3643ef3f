// Remplaçant de l'ouverture par le shell de Windows (ShellExecute) d'un document ou d'une adresse web
// avec son programme. Mono 6.8 n'y passe plus par xdg-open : il refuse d'ouvrir un fichier qui n'est
// pas un programme (« Access denied ») et ne trouve pas une adresse. Compilé seulement hors Windows,
// dans l'espace de noms du programme, ce Process passe avant System.Diagnostics.Process pour ses
// Process.Start.
using System.ComponentModel;
using System.Diagnostics;

namespace DiagnosticFacile;

internal static class Process
{
    public static System.Diagnostics.Process? Start(ProcessStartInfo info)
    {
        try { return System.Diagnostics.Process.Start(info); }
        // Un document qui existe ou une adresse s'ouvre avec xdg-open ; un programme introuvable
        // échoue, comme sous Windows.
        catch (Win32Exception) when (info.UseShellExecute && (File.Exists(info.FileName) || info.FileName.Contains("://")))
        {
            return System.Diagnostics.Process.Start(new ProcessStartInfo("xdg-open", "\"" + info.FileName + "\"") { UseShellExecute = false });
        }
    }
}
