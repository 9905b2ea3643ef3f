using System.Diagnostics;
using System.Text.RegularExpressions;
using DiagnosticFacile;

// Les tests changent des variables d'environnement du processus : ils passent un par un.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiagnosticFacile.Tests;

/// Ce que les tests partagent : les réglages, les fichiers de données et le lancement du programme.
static class Outils
{
    public static readonly string Dossier = AppDomain.CurrentDomain.BaseDirectory;

    static Outils() => Environment.SetEnvironmentVariable("DIAGNOSTIC_FACILE_PING", "127.0.0.1");

    /// Le PC décrit : l'exemple livré avec le remplaçant, ou un fichier de tests/data.
    public static void Pc(string fichier = "windows.xml")
        => Environment.SetEnvironmentVariable("WINDOWS_STANDIN", Path.Combine(Dossier, fichier));

    /// Le PC en panne de tests/data, avec ses dates {H-N} (N heures avant maintenant) remplies.
    public static InfosSysteme PcEnPanne()
    {
        string texte = Regex.Replace(File.ReadAllText(Path.Combine(Dossier, "data", "panne.xml")),
            @"\{(CIM )?H-(\d+)\}", m =>
            {
                var t = DateTime.UtcNow.AddHours(-int.Parse(m.Groups[2].Value));
                return m.Groups[1].Success ? t.ToString("yyyyMMddHHmmss") + ".000000+000" : t.ToString("yyyy-MM-ddTHH:mm:ss.000Z");
            });
        string chemin = Path.Combine(Path.GetTempPath(), "panne-" + Guid.NewGuid() + ".xml");
        File.WriteAllText(chemin, texte);
        Environment.SetEnvironmentVariable("WINDOWS_STANDIN", chemin);
        return InfosSysteme.Lire();
    }

    /// Lance le programme comme un utilisateur, avec ses arguments ; rend son code de sortie.
    public static int Programme(params string[] args)
    {
        var p = new ProcessStartInfo("mono", "\"" + Path.Combine(Dossier, "DiagnosticFacile.exe") + "\" "
            + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        using var proc = Process.Start(p)!;
        Assert.True(proc.WaitForExit(180_000), "le programme ne s'est pas terminé");
        return proc.ExitCode;
    }

    public static string DossierTemporaire()
    {
        string d = Path.Combine(Path.GetTempPath(), "diagnostic-" + Guid.NewGuid());
        Directory.CreateDirectory(d);
        return d;
    }
}
