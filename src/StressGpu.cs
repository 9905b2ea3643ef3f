using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ComputeSharp;

namespace DiagnosticFacile;

/// <summary>
/// Chauffe le GPU par le calcul (DirectX 12, via ComputeSharp). Le nombre de tours
/// du shader est d'abord calibré pour qu'un lot dure entre 30 et 60 ms, puis les
/// lots s'enchaînent indéfiniment, jusqu'à l'arrêt. Tous les 20 lots, l'empreinte
/// du tampon de sortie est comparée à celle de référence pour détecter un calcul
/// faussé.
/// </summary>
public sealed class StressGpu
{
    public string NomCarte { get; private set; } = "";
    public bool Actif => actif;

    /// <summary>Lots de calcul terminés depuis le début du test.</summary>
    public long Lots => Interlocked.Read(ref lots);

    /// <summary>
    /// Divergences détectées entre deux vérifications : empreinte du calcul
    /// différente alors que le lot est identique. En régime sain elles restent à zéro.
    /// </summary>
    public long Erreurs => Interlocked.Read(ref erreurs);

    private volatile bool actif;
    private Thread? fil;
    private long lots;
    private long erreurs;

    public string? Erreur { get; private set; }

    /// <summary>
    /// La carte retenue pour le calcul : parmi les cartes à accélération matérielle,
    /// celle qui annonce le plus de mémoire dédiée, sinon la carte par défaut.
    /// Renvoie null si aucune carte DirectX 12 n'est utilisable.
    /// </summary>
    public static GraphicsDevice? MeilleureCarte()
    {
        try
        {
            // If no hardware-accelerated card is listed, the default device is used instead.
            return GraphicsDevice.EnumerateDevices()
                .Where(d => d.IsHardwareAccelerated)
                .OrderByDescending(d => d.DedicatedMemorySize)
                .FirstOrDefault() ?? GraphicsDevice.GetDefault();
        }
        catch
        {
            return null;
        }
    }

    public void Demarrer()
    {
        // A second start while running is ignored, so the counters of the current run are not
        // reset.
        if (actif) return;
        lots = 0;
        erreurs = 0;
        Erreur = null;
        actif = true;
        fil = new Thread(Boucle)
        {
            IsBackground = true,
            Name = "Chauffe GPU",
            Priority = ThreadPriority.AboveNormal
        };
        fil.Start();
    }

    public void Arreter()
    {
        actif = false;
        // Waits at most 5 s. A calibrated batch lasts 30 to 60 ms, so the loop normally sees the
        // flag well within that time.
        fil?.Join(5000);
        fil = null;
    }

    /// <summary>
    /// Le shader applique à l'infini la même transformation à un tampon fixe. Le
    /// tampon de sortie sert d'empreinte : relu toutes les 20 lots, il doit donner
    /// exactement le même résultat qu'après la calibration. Une empreinte qui
    /// change — alors que le tampon d'entrée n'a pas changé — signale un calcul faussé.
    /// </summary>
    private void Boucle()
    {
        try
        {
            var gpu = MeilleureCarte()
                ?? throw new Exception("Aucune carte graphique DirectX 12 trouvée.");
            NomCarte = gpu.Name;

            const int taille = 4_000_000;
            var entree = new float[taille];
            // Values repeat every 1000 elements and range from 0 to 0.999.
            for (int i = 0; i < taille; i++) entree[i] = (i % 1000) * 0.001f;

            using var tampon = gpu.AllocateReadOnlyBuffer(entree);
            using var resultat = gpu.AllocateReadWriteBuffer<float>(taille);

            // On commence petit, puis la boucle de calibration ajuste le nombre de
            // tours à partir de la durée réelle des lots.
            int tours = 64;
            // This untimed first dispatch keeps one-time setup costs out of the first timed
            // calibration run.
            gpu.For(taille, new ShaderChauffe(tampon, resultat, tours));

            // On vise 30 à 60 ms par lot : assez pour charger le GPU, sans approcher
            // le délai d'expiration du pilote. On calibre le nombre de tours dans
            // cette plage, en 12 essais au plus.
            var montre = Stopwatch.StartNew();
            for (int essai = 0; essai < 12 && actif; essai++)
            {
                montre.Restart();
                gpu.For(taille, new ShaderChauffe(tampon, resultat, tours));
                double ms = montre.Elapsed.TotalMilliseconds;

                if (ms > 30 && ms < 60) break;

                // Scales the count so the next batch lands near 45 ms, the middle of the window.
                // For example, 64 rounds in 4 ms gives 64 × 45 / 4 = 720 rounds. The 0.2 ms floor
                // avoids dividing by zero, and the clamp keeps the count between 16 and 400,000.
                tours = (int)Math.Clamp(tours * 45.0 / Math.Max(ms, 0.2), 16, 400_000);
            }

            // Empreinte de référence = sortie d'un lot au nombre de tours retenu, que la
            // calibration ait pu le changer après son dernier lot.
            gpu.For(taille, new ShaderChauffe(tampon, resultat, tours));
            var sortie = new float[taille];
            resultat.CopyTo(sortie);
            ulong reference = Empreinte(sortie);

            while (actif)
            {
                // Plusieurs lots entre deux vérifications : la relecture du tampon
                // ne coupe la charge du GPU que rarement.
                for (int j = 0; j < 20 && actif; j++)
                {
                    gpu.For(taille, new ShaderChauffe(tampon, resultat, tours));
                    Interlocked.Increment(ref lots);
                }
                // The inner loop can end early when the test is stopped. Breaking here skips a
                // readback that is no longer needed.
                if (!actif) break;
                resultat.CopyTo(sortie);
                // The input and the round count are the same on every pass, so any change in the
                // fingerprint is counted as one divergence.
                if (Empreinte(sortie) != reference) Interlocked.Increment(ref erreurs);
            }
        }
        catch (Exception ex)
        {
            // The message is kept for the caller, and Actif returns false once the thread has
            // ended on an error.
            Erreur = ex.Message;
            actif = false;
        }
    }

    /// <summary>Empreinte de type FNV-1a du tampon, par mots de 8 octets : suffit pour détecter une divergence.</summary>
    private static ulong Empreinte(float[] t)
    {
        const ulong basFnv = 1469598103934665603UL;
        const ulong premFnv = 1099511628211UL;
        ulong h = basFnv;
        // 4,000,000 floats become 2,000,000 eight-byte words. With an odd float count, the last
        // float would be left out of the fingerprint.
        var mots = MemoryMarshal.Cast<float, ulong>(t);   // taille multiple de 8 octets
        for (int i = 0; i < mots.Length; i++)
            h = (h ^ mots[i]) * premFnv;
        return h;
    }
}

/// <summary>Pour chaque élément du tampon : transformation non linéaire répétée un nombre donné de tours.</summary>
[ThreadGroupSize(DefaultThreadGroupSizes.X)]
[GeneratedComputeShaderDescriptor]
public readonly partial struct ShaderChauffe(
    ReadOnlyBuffer<float> entree,
    ReadWriteBuffer<float> sortie,
    int tours) : IComputeShader
{
    public void Execute()
    {
        int i = ThreadIds.X;
        float a = entree[i];
        float b = a * 0.5f + 1f;
        float acc = 0.25f;
        for (int k = 0; k < tours; k++)
        {
            a = Hlsl.Mad(a, 1.0001f, b * 0.0001f);
            b = Hlsl.Sin(a) * 0.5f + Hlsl.Cos(b) * 0.5f;
            acc = Hlsl.Mad(acc, 0.999f, Hlsl.Sqrt(Hlsl.Abs(b)) * 0.001f);
            // Frac brings a back to [0, 1) before adding b. b is an average of a sine and a
            // cosine, so it lies in [-1, 1] and a cannot grow from round to round.
            a = Hlsl.Frac(a) + b;      // borne a pour rester stable
        }
        sortie[i] = a + b + acc;
    }
}

/// <summary>
/// Remplissage de la mémoire graphique : chaque case reçoit un hachage non linéaire
/// de son indice et de la graine, à partir de l'indice de début.
/// </summary>
[ThreadGroupSize(DefaultThreadGroupSizes.X)]
[GeneratedComputeShaderDescriptor]
public readonly partial struct ShaderRemplirVram(
    ReadWriteBuffer<uint> tampon,
    uint graine,
    int debut) : IComputeShader
{
    public void Execute()
    {
        // The debut offset lets the buffer be filled in successive chunks. The absolute index is
        // both the hash input and the cell position, so each cell's value depends only on its
        // index and the seed.
        uint i = (uint)(ThreadIds.X + debut);
        uint h = (i ^ graine) * 2654435761u;
        h ^= h >> 15;
        h *= 2246822519u;
        h ^= h >> 13;
        tampon[(int)i] = h;
    }
}

/// <summary>
/// Relecture du tampon par le GPU : recalcule le hachage attendu de chaque case et
/// compte dans erreurs[0] celles dont la valeur diffère.
/// </summary>
[ThreadGroupSize(DefaultThreadGroupSizes.X)]
[GeneratedComputeShaderDescriptor]
public readonly partial struct ShaderVerifierVram(
    ReadWriteBuffer<uint> tampon,
    ReadWriteBuffer<int> erreurs,
    uint graine,
    int debut) : IComputeShader
{
    public void Execute()
    {
        // This must use the same seed, debut and hash steps as ShaderRemplirVram, or every cell
        // will be counted as an error.
        uint i = (uint)(ThreadIds.X + debut);
        uint h = (i ^ graine) * 2654435761u;
        h ^= h >> 15;
        h *= 2246822519u;
        h ^= h >> 13;
        // Many threads can hit erreurs[0] at once, so the increment has to be atomic.
        if (tampon[(int)i] != h) Hlsl.InterlockedAdd(ref erreurs[0], 1);
    }
}
