using ComputeSharp;

namespace DiagnosticFacile;

/// <summary>
/// Teste la mémoire de la carte graphique (VRAM) sur ordinateur compatible DirectX 12.
/// Le même type de test que MemTest86, mais en parallèle sur des milliers de cœurs.
/// </summary>
public record ResultatVram(double GoTestes, long Erreurs, string Carte, string? Erreur);

/// <summary>
/// Results are in GiB of video memory actually reserved; Erreur is null only when the run finished
/// without being stopped.
/// </summary>
public static class TestVram
{
    /// <summary>Nombre de mots (32 bits) par envoi au GPU : 8 Mo.</summary>
    private const int Tranche = 2 * 1024 * 1024;

    /// <summary>Lance le test : motifs écrits dans la mémoire vidéo puis relus.</summary>
    public static ResultatVram Lancer(Action<string, int> progres, CancellationToken arret)
    {
        var carte = StressGpu.MeilleureCarte();
        if (carte is null)
            return new ResultatVram(0, 0, "", "Aucune carte graphique DirectX 12 trouvée.");

        var buffers = new List<ReadWriteBuffer<uint>>();
        try
        {
            // Aims at 80% of dedicated memory; below 256 MB the target is raised to 512 MB, so at
            // least one block is tried.
            long cible = (long)(carte.DedicatedMemorySize * 0.8);
            if (cible < 256L * 1024 * 1024) cible = 512L * 1024 * 1024;
            long reserve = 0;
            progres("Réservation de la mémoire vidéo…", 0);
            // Reservation stops at the first failed allocation, so fewer blocks than the target is
            // a normal outcome.
            while (reserve + 256L * 1024 * 1024 <= cible && !arret.IsCancellationRequested)
            {
                try
                {
                    // 64 Mi words of 4 bytes make 256 MB, matching the increment of reserve below.
                    buffers.Add(carte.AllocateReadWriteBuffer<uint>(64 * 1024 * 1024));  // blocs de 256 Mo
                    reserve += 256L * 1024 * 1024;
                }
                catch { break; }
            }
            // With no buffer there is nothing to test, so the card name is returned with an error
            // and zero counts.
            if (buffers.Count == 0)
                return new ResultatVram(0, 0, carte.Name, "Impossible de réserver de la mémoire vidéo.");

            // Single shared counter that every verification shader adds to; it accumulates across
            // all patterns and buffers.
            var compteur = carte.AllocateReadWriteBuffer<int>(1);
            try
            {
                uint[] motifs = [0x12345678, 0xA5A5A5A5, 0x5A5A5A5A, 0xDEADBEEF];
                // Progress counts one step per buffer per pattern; with 4 patterns and 10 buffers,
                // total is 40.
                int total = motifs.Length * buffers.Count;
                int fait = 0;
                compteur.CopyFrom([0]);  // remet le compteur à zéro
                foreach (uint motif in motifs)
                {
                    // Écriture, puis relecture avec contrôle, pour chacun des 4 motifs
                    for (int i = 0; i < buffers.Count && !arret.IsCancellationRequested; i++)
                        for (int abs = 0; abs < 64 * 1024 * 1024; abs += Tranche)  // envois de 8 Mo
                            carte.For(Tranche, new ShaderRemplirVram(buffers[i], motif + (uint)(i * 7919), abs));
                    // Every buffer is written before any is read back, so a later write cannot
                    // hide an earlier fault.
                    for (int i = 0; i < buffers.Count && !arret.IsCancellationRequested; i++)
                    {
                        for (int abs = 0; abs < 64 * 1024 * 1024; abs += Tranche)
                            carte.For(Tranche, new ShaderVerifierVram(buffers[i], compteur, motif + (uint)(i * 7919), abs));
                        fait++;
                        progres($"Vérification de {reserve / (1024.0 * 1024 * 1024):0.0} Go de mémoire vidéo…", fait * 100 / total);
                    }
                }
                var r = new int[1];
                compteur.CopyTo(r);
                return new ResultatVram(reserve / (1024.0 * 1024 * 1024), r[0], carte.Name,
                    arret.IsCancellationRequested ? "Arrêté avant la fin." : null);
            }
            finally { compteur.Dispose(); }
        }
        catch (Exception ex) { return new ResultatVram(0, 0, carte.Name, ex.Message); }
        finally { foreach (var b in buffers) b.Dispose(); }
    }
}
