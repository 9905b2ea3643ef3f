/*
 * Runs the hardware checks without a window and logs each step, with a timestamp, to a text file:
 * system info, a sensor reading, 20 seconds of combined CPU and GPU stress with readings, short
 * VRAM, RAM and disk tests, and then the same findings and HTML report the app produces. Any
 * exception ends the run with an error line in the log.
 */
using System.Text;

namespace DiagnosticFacile;

/// Mode test : vrai matériel, sans fenêtre, rapport texte.
internal static class Essai
{
    public static void Lancer(string fichier)
    {
        var texte = new StringBuilder();
        // Rewrites the whole file on every line, so the file on disk already holds each finished
        // step if a later one hangs or the process stops.
        void Ecrire(string s)
        {
            texte.AppendLine($"[{DateTime.Now:HH:mm:ss}] {s}");
            File.WriteAllText(fichier, texte.ToString());
        }
        void EcrireBilan(string s) => Ecrire("Bilan : " + s);
        try
        {
            Ecrire("Admin : " + InfosSysteme.EstAdmin() + ", PawnIO : " + InfosSysteme.PawnIoInstalle());
            var infos = InfosSysteme.Lire();
            foreach (var (a, b) in infos.Lignes()) Ecrire(a.Trim() + " : " + b);
            using var cap = new Capteurs();
            cap.Ouvrir();
            var me = cap.Lire();
            Ecrire($"Capteurs : CPU {me.CpuTemp} °C {me.CpuCharge} % {me.CpuFreq} MHz {me.CpuPuissance} W | " +
               $"GPU {me.GpuNom} {me.GpuTemp} °C point chaud {me.GpuPointChaud} charge {me.GpuCharge} | " +
               $"RAM {me.RamCharge} % | {me.Tous.Count} capteurs, {me.Ventilos.Count} ventilos, {me.Disques.Count} disques");

            // Chauffe 20 s, avec une mesure toutes les 5 s
            var cpu = new StressCpu();
            var gpu = new StressGpu();
            cpu.Demarrer(0);
            gpu.Demarrer();
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(1000);
                // True at i = 4, 9, 14 and 19, so readings are logged at 5, 10, 15 and 20 seconds.
                if (i % 5 == 4)
                {
                    me = cap.Lire();
                    Ecrire($"Chauffe {i + 1}s : CPU {me.CpuTemp} °C {me.CpuCharge:0} % {me.CpuFreq:0} MHz | GPU {me.GpuTemp} °C {me.GpuCharge:0} % | tours {cpu.Tours} lots {gpu.Lots}");
                }
            }
            cpu.Arreter();
            gpu.Arreter();
            Ecrire($"Chauffe finie : CPU {cpu.Tours} calculs, {cpu.Erreurs} erreurs, AVX {cpu.AvecAvx} | " +
               $"GPU {gpu.NomCarte} {gpu.Lots} lots, {gpu.Erreurs} erreurs, erreur : {gpu.Erreur ?? "aucune"}");

            // VRAM et RAM courts
            var vram = TestVram.Lancer((_, _) => { }, CancellationToken.None);
            Ecrire($"VRAM : {vram.GoTestes:0.0} Go, {vram.Erreurs} erreurs, {vram.Carte}, {vram.Erreur ?? "ok"}");
            var ram = TestRam.Lancer(1, 1, (_, _) => { }, CancellationToken.None);
            Ecrire($"RAM : {ram.GoTestes:0.0} Go, {ram.Erreurs} erreurs, {ram.Secondes:0.0} s, {ram.Erreur ?? "ok"}");

            // Disque
            string dossier = Path.GetPathRoot(Path.GetTempPath())!;
            var disque = TestDisque.Lancer(dossier, 256, (_, _) => { }, CancellationToken.None);
            Ecrire($"Disque {dossier} : écriture {disque.EcritureMo:0} Mo/s, lecture {disque.LectureMo:0} Mo/s, 4K {disque.Iops4k:0}/s, {disque.Erreur ?? "ok"}");

            // Bilan et rapports, les mêmes que l'app, pour les vérifier aussi
            var constats = Bilan.Lancer(infos, me, EcrireBilan);
            foreach (var c in constats) Ecrire($"  [{c.Niveau}] {c.Titre} | {c.Detail} | {c.Conseil}");
            // The HTML report is written next to the log, under the same name with an .html
            // extension, and empty collections are passed as its last three arguments.
            File.WriteAllText(Path.ChangeExtension(fichier, ".html"),
                Rapport.Html(infos, constats, [], [], []));
            Ecrire("FIN");
        }
        catch (Exception ex) { Ecrire("ERREUR : " + ex); }
    }
}
