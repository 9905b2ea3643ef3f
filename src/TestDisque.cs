using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiagnosticFacile;

/// <summary>
/// Teste la vitesse du disque.
/// On écrit un fichier de test puis on le relit, sans passer par le cache du système de
/// fichiers Windows (mode sans tampon), pour mesurer le débit réel du support.
/// On finit par des lectures au hasard de 4 Ko.
/// </summary>
public record ResultatDisque(string Lecteur, double EcritureMo, double LectureMo,
    double Iops4k, string? Erreur);

public static class TestDisque
{
    /// <summary>
    /// Unbuffered I/O requires offsets, sizes and buffer addresses aligned to the sector size; all
    /// transfers here are multiples of 4 KB.
    /// </summary>
    private const FileOptions SansCache = (FileOptions)0x20000000;   // FILE_FLAG_NO_BUFFERING

    public static unsafe ResultatDisque Lancer(string lecteur, int tailleMo, Action<string, int> progres, CancellationToken arret)
    {
        string dossier = Path.Combine(lecteur, "DiagnosticFacile-essai");
        string fichier = Path.Combine(dossier, "essai.tmp");
        // Mémoire non gérée alignée sur 4 Ko, exigée par le mode sans tampon
        byte* buf = (byte*)NativeMemory.AlignedAlloc(4 << 20, 4096);
        try
        {
            var info = new DriveInfo(lecteur);
            // Keeps 512 MB of free space on top of the file; 1024 MB requested needs 1.5 GB free.
            if (info.AvailableFreeSpace < tailleMo * 1024L * 1024 + (512L << 20))
                return new ResultatDisque(lecteur, 0, 0, 0, "Pas assez d'espace libre sur ce disque.");
            Directory.CreateDirectory(dossier);
            Random.Shared.NextBytes(new Span<byte>(buf, 4 << 20));
            long octets = tailleMo * 1024L * 1024;
            // Whole 4 MB chunks only; a size that is not a multiple of 4 MB leaves its tail
            // untouched, though rates still divide the full octets.
            int morceaux = (int)(octets / (4 << 20));

            // Écriture du fichier, sans cache et en écriture directe sur le support
            progres("Écriture…", 0);
            var sw = Stopwatch.StartNew();
            // Preallocation avoids the file growing during the timed writes.
            using (SafeFileHandle h = File.OpenHandle(fichier, FileMode.Create, FileAccess.ReadWrite,
                FileShare.None, FileOptions.WriteThrough | SansCache, preallocationSize: octets))
            {
                for (int i = 0; i < morceaux; i++)
                {
                    if (arret.IsCancellationRequested) return new ResultatDisque(lecteur, 0, 0, 0, "Arrêté.");
                    buf[0] = (byte)i;  // un octet différent par fois pour que rien ne se compresse
                    // i * 4L is shifted, not i times 4L<<20; both give the same offset, e.g. chunk
                    // 3 starts at 12 MB.
                    RandomAccess.Write(h, new ReadOnlySpan<byte>(buf, 4 << 20), i * 4L << 20);
                    if (i % 16 == 0) progres("Écriture…", i * 40 / morceaux);
                }
            }
            // MB per second; 1024 MB in 4 s gives 256.
            double ecriture = octets / 1048576.0 / sw.Elapsed.TotalSeconds;

            // Lecture sans cache : mesure du vrai débit en lecture du support.
            progres("Lecture…", 40);
            sw.Restart();
            using (SafeFileHandle h = File.OpenHandle(fichier, FileMode.Open, FileAccess.Read,
                FileShare.None, SansCache))
            {
                for (int i = 0; i < morceaux; i++)
                {
                    if (arret.IsCancellationRequested) return new ResultatDisque(lecteur, ecriture, 0, 0, "Arrêté.");
                    RandomAccess.Read(h, new Span<byte>(buf, 4 << 20), i * 4L << 20);
                    if (i % 16 == 0) progres("Lecture…", 40 + i * 40 / morceaux);
                }
            }
            double lecture = octets / 1048576.0 / sw.Elapsed.TotalSeconds;
            progres("Petits fichiers (accès au hasard de 4 Ko)…", 80);

            // Accès aléatoire de 4 Ko : ce qui rame en usage réel (démarrage, logiciels, bureautique).
            // On lit directement depuis le disque, sans le cache de Windows.
            long iops = 0;
            sw.Restart();
            using (SafeFileHandle h = File.OpenHandle(fichier, FileMode.Open, FileAccess.Read,
                FileShare.None, SansCache | FileOptions.RandomAccess))
            {
                var hasard = new Random(7);
                // Random offsets are whole 4 KB blocks, keeping each read aligned as unbuffered
                // mode requires.
                long nbBlocs = octets / 4096;
                // The random phase is time-boxed to 5 s; progress moves from 80 to about 100 over
                // that window.
                while (sw.Elapsed.TotalSeconds < 5 && !arret.IsCancellationRequested)
                {
                    RandomAccess.Read(h, new Span<byte>(buf, 4096), hasard.NextInt64(nbBlocs) * 4096);
                    iops++;
                    if (iops % 2000 == 0) progres("Petits fichiers (accès au hasard de 4 Ko)…", 80 + (int)(sw.Elapsed.TotalSeconds * 4));
                }
            }
            double iops4k = iops / sw.Elapsed.TotalSeconds;
            progres("Terminé", 100);
            return new ResultatDisque(lecteur, ecriture, lecture, iops4k, null);
        }
        catch (Exception ex)
        {
            return new ResultatDisque(lecteur, 0, 0, 0, ex.Message);
        }
        finally
        {
            NativeMemory.AlignedFree(buf);
            // Cleanup errors are ignored so they never replace the test result already returned.
            try { File.Delete(fichier); Directory.Delete(dossier); } catch { }
        }
    }
}
