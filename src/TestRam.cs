using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace DiagnosticFacile;

/// <summary>
/// Teste la mémoire vive sans logiciel tiers : écrit des motifs dans la RAM puis les relit.
/// On prend un gros morceau de mémoire libre (par blocs en cas d'échec), on alterne écriture
/// et vérification de plusieurs motifs, en parallèle sur tous les cœurs.
/// Ce qui trahit une RAM défectueuse : des valeurs relues qui ne correspondent pas à ce qui
/// a été écrit.
/// </summary>
public record ResultatRam(double GoTestes, int Passes, long Erreurs, double Secondes, string? Erreur);

public static class TestRam
{
    /// <summary>Donne l'état de la mémoire physique et virtuelle.</summary>
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
        public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    public static unsafe double GoLibres()
    {
        var m = new MEMORYSTATUSEX { dwLength = (uint)sizeof(MEMORYSTATUSEX) };
        GlobalMemoryStatusEx(ref m);
        return m.ullAvailPhys / (1024.0 * 1024 * 1024);
    }

    /// <summary>Taille des blocs réservés : 256 Mo, divisible par 4 Ko et assez grand pour le parallélisme.</summary>
    private const long Morceau = 256L * 1024 * 1024;

    public static unsafe ResultatRam Lancer(double goVoulus, int passes, Action<string, int> progres, CancellationToken arret)
    {
        var morceaux = new List<nint>();
        var sw = Stopwatch.StartNew();
        long erreurs = 0;
        try
        {
            // Rounds down to 256 MB blocks but never below one; 1.9 GB asks for 7 blocks.
            int nbMax = (int)Math.Max(1, goVoulus * (1L << 30) / Morceau);
            progres("Réservation de la mémoire…", 0);
            for (int i = 0; i < nbMax && !arret.IsCancellationRequested; i++)
                try { morceaux.Add((nint)NativeMemory.AlignedAlloc((nuint)Morceau, 4096)); }
                catch { break; }
            if (morceaux.Count == 0)
                return new ResultatRam(0, 0, 0, 0, "Pas assez de mémoire libre.");

            // Size reported is what was really reserved, which may be less than goVoulus.
            double go = morceaux.Count * Morceau / (double)(1L << 30);
            string[] noms = ["zéros", "uns", "damier", "damier inversé", "adresses", "aléatoire", "bits qui marchent"];
            int total = passes * noms.Length;
            int fait = 0;
            for (int p = 0; p < passes && !arret.IsCancellationRequested; p++)
            {
                for (int motif = 0; motif < noms.Length && !arret.IsCancellationRequested; motif++)
                {
                    progres($"Passe {p + 1}/{passes} : motif « {noms[motif]} » sur {go:0.0} Go", fait * 100 / total);
                    // A distinct seed per pass and pattern; the block index is added later so each
                    // block also differs.
                    ulong graine = (ulong)(p * 31 + motif + 1) * 0x9E3779B97F4A7C15UL;
                    // Écriture puis vérification, en parallèle, sur tous les cœurs
                    var options = new ParallelOptions { CancellationToken = arret, MaxDegreeOfParallelism = Environment.ProcessorCount };
                    try
                    {
                        // All blocks are written before verification starts, leaving time between
                        // a word's write and its read.
                        System.Threading.Tasks.Parallel.For(0, morceaux.Count, options, m =>
                            Ecrire((ulong*)morceaux[m], Morceau / 8, motif, graine + (ulong)m));
                        System.Threading.Tasks.Parallel.For(0, morceaux.Count, options, m =>
                        {
                            long ratees = Verifier((ulong*)morceaux[m], Morceau / 8, motif, graine + (ulong)m);
                            // Only non-zero counts touch the shared total, keeping contention low
                            // across threads.
                            if (ratees > 0) Interlocked.Add(ref erreurs, ratees);
                        });
                    }
                    catch (OperationCanceledException) { break; }
                    fait++;
                }
            }
            progres("Terminé", 100);
            return new ResultatRam(go, passes, erreurs, sw.Elapsed.TotalSeconds, arret.IsCancellationRequested ? "Arrêté avant la fin." : null);
        }
        catch (Exception ex) { return new ResultatRam(0, 0, erreurs, sw.Elapsed.TotalSeconds, ex.Message); }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so no block leaks.
            foreach (var p in morceaux) NativeMemory.AlignedFree((void*)p);
        }
    }

    // Valeur attendue d'un mot du morceau pour un motif donné
    private static unsafe ulong Valeur(int motif, ulong* adresse, long i, ulong graine) => motif switch
    {
        0 => 0UL,                                                       // tout à zéro
        1 => ulong.MaxValue,                                            // tout à un
        2 => (i & 1) == 0 ? 0xAAAAAAAAAAAAAAAAUL : 0x5555555555555555UL, // damier 10/01
        3 => (i & 1) == 0 ? 0x5555555555555555UL : 0xAAAAAAAAAAAAAAAAUL, // damier inverse
        4 => (nuint)(adresse + i) ^ graine,                             // l'adresse est la valeur
        5 => Melange(graine + (ulong)i),                                // valeurs pseudo-aléatoires
        _ => 1UL << (int)(i & 63),                                      // un seul bit à la fois
    };

    // Mélange de type SplitMix64 : calcule vite la valeur attendue d'un mot
    private static ulong Melange(ulong z)
    {
        // Same input always gives the same output, so pattern 5 needs no stored copy of the
        // written data.
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// n is a count of 64-bit words, not bytes: 256 MB gives 33,554,432 words.
    /// </summary>
    private static unsafe void Ecrire(ulong* p, long n, int motif, ulong graine)
    {
        for (long i = 0; i < n; i++) p[i] = Valeur(motif, p, i, graine);
    }

    private static unsafe long Verifier(ulong* p, long n, int motif, ulong graine)
    {
        long ratees = 0;
        for (long i = 0; i < n; i++)
            if (p[i] != Valeur(motif, p, i, graine)) ratees++;
        return ratees;
    }
}
