/*
 * Loads the processor with a fixed floating-point and integer workload and checks that each run
 * gives the same result. Demarrer computes a reference on the calling thread, then starts
 * background threads that repeat Calcul until Arreter clears the shared flag. Each mismatch
 * increments Erreurs, and each run increments Tours. Calcul picks an AVX2/FMA path or a scalar one
 * based on processor support, so the reference and the workers on one machine take the same path.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace DiagnosticFacile;

public sealed class StressCpu
{
    // Chaque fil tourne à plein régime et vérifie son propre calcul : si le PC
    // faiblit (trop chaud, trop d'attente), le résultat change et on compte
    // ca comme une erreur.
    private volatile bool actif;
    private readonly List<Thread> fils = new();
    /// <summary>
    /// Both counters are changed only through Interlocked and read with Interlocked.Read, so a
    /// 32-bit process never sees a torn 64-bit value.
    /// </summary>
    private long tours, erreurs;
    /// <summary>
    /// Result of Calcul(12345), computed once per start; every thread compares its own runs against
    /// it.
    /// </summary>
    private ulong reference;

    public bool Actif => actif;
    public long Tours => Interlocked.Read(ref tours);
    public long Erreurs => Interlocked.Read(ref erreurs);
    public int NbFils { get; private set; }
    public bool AvecAvx => Fma.IsSupported && Avx2.IsSupported;

    public void Demarrer(int nbFils = 0)
    {
        // A second call while running is ignored, so threads are never doubled.
        if (actif) return;
        // Zero or a negative count means one thread per logical processor.
        NbFils = nbFils > 0 ? nbFils : Environment.ProcessorCount;
        tours = erreurs = 0;
        // The reference is set before actif and before any thread starts, so no worker compares
        // against a value from an earlier start.
        reference = Calcul(12345); // calcul de référence
        actif = true;
        fils.Clear();
        for (int i = 0; i < NbFils; i++)
        {
            // Background threads do not keep the process alive, and below-normal priority leaves
            // the interface responsive while every core is busy.
            var fil = new Thread(Boucle) { IsBackground = true, Priority = ThreadPriority.BelowNormal,
                Name = "Chauffe CPU " + i };
            fils.Add(fil);
            fil.Start();
        }
    }

    public void Arreter()
    {
        actif = false;
        // Each thread gets at most two seconds to finish its current Calcul; a thread still
        // running after that is no longer waited for, but it stops at its next loop test.
        foreach (var f in fils) f.Join(2000);
        fils.Clear();
    }

    private void Boucle()
    {
        while (actif)
        {
            if (Calcul(12345) != reference) Interlocked.Increment(ref erreurs);
            Interlocked.Increment(ref tours);
        }
    }

    // Le résultat doit toujours être le même pour une même graine : s'il
    // change, le processeur s'est trompé.
    private static ulong Calcul(int graine)
    {
        ulong somme = (ulong)graine * 11400714819323198485UL;
        if (Fma.IsSupported && Avx2.IsSupported)
        {
            // 8 calculs qui se moulinent en même temps (AVX2/FMA).
            var hausse = Vector256.Create(1.0000001, 1.0000002, 1.0000003, 1.0000004);
            var baisse = Vector256.Create(0.9999999, 0.9999998, 0.9999997, 0.9999996);
            var suite1 = Vector256.Create(0.1);
            var suite2 = Vector256.Create(0.2);
            var suite3 = Vector256.Create(0.3);
            var suite4 = Vector256.Create(0.4);
            var suite5 = Vector256.Create(0.5);
            var suite6 = Vector256.Create(0.6);
            var suite7 = Vector256.Create(0.7);
            var suite8 = Vector256.Create(0.8);
            var pas = Vector256.Create(0.0000001);
            // Each iteration applies a fused multiply-add to eight vectors of four doubles, so
            // 400000 iterations keep eight independent chains busy.
            for (int i = 0; i < 400_000; i++)
            {
                suite1 = Fma.MultiplyAdd(suite1, hausse, pas);
                suite2 = Fma.MultiplyAdd(suite2, baisse, pas);
                suite3 = Fma.MultiplyAdd(suite3, hausse, pas);
                suite4 = Fma.MultiplyAdd(suite4, baisse, pas);
                suite5 = Fma.MultiplyAdd(suite5, hausse, pas);
                suite6 = Fma.MultiplyAdd(suite6, baisse, pas);
                suite7 = Fma.MultiplyAdd(suite7, hausse, pas);
                suite8 = Fma.MultiplyAdd(suite8, baisse, pas);
                // Every 1024 iterations (i = 0, 1024, 2048, …), the growing series are scaled down
                // and the shrinking ones up, and i is mixed into the integer sum.
                if ((i & 1023) == 0)
                {
                    // légèrement descendant pour rester dans les bornes
                    suite1 = Avx.Multiply(suite1, baisse); suite3 = Avx.Multiply(suite3, baisse);
                    suite5 = Avx.Multiply(suite5, baisse); suite7 = Avx.Multiply(suite7, baisse);
                    suite2 = Avx.Multiply(suite2, hausse); suite4 = Avx.Multiply(suite4, hausse);
                    suite6 = Avx.Multiply(suite6, hausse); suite8 = Avx.Multiply(suite8, hausse);
                    somme = (somme ^ (ulong)i) * 13787848793156543929UL;
                    somme ^= somme >> 31;
                }
            }
            var total = Avx.Add(Avx.Add(Avx.Add(suite1, suite2), Avx.Add(suite3, suite4)),
                                Avx.Add(Avx.Add(suite5, suite6), Avx.Add(suite7, suite8)));
            // All four lanes of the summed vector are folded into the result by their bit
            // patterns, so a changed bit in any series changes the return value.
            for (int i = 0; i < 4; i++)
                somme = (somme ^ (ulong)BitConverter.DoubleToInt64Bits(total.GetElement(i)))
                        * 10723151780598845931UL;
        }
        else
        {
            // Processeur sans AVX2/FMA : une seule suite de calculs, un peu plus lente.
            double x = 1.0, y = 0.5, z = 0.25;
            // The scalar path runs 2000000 iterations, each with two fused multiply-adds and a
            // square root, and mixes i into the sum every time.
            for (int i = 0; i < 2_000_000; i++)
            {
                x = Math.FusedMultiplyAdd(x, 1.0000001, 0.0000001);
                y = Math.FusedMultiplyAdd(y, 0.9999999, 0.0000001);
                z = Math.Sqrt(z * z + 0.000000001);
                somme = (somme ^ (ulong)i) * 13787848793156543929UL;
            }
            somme ^= (ulong)BitConverter.DoubleToInt64Bits(x + y + z);
        }
        return somme;
    }
}
