// Stand-in for the ComputeSharp library and the DirectX 12 graphics card it drives, which this
// machine lacks. It holds only the members StressGpu.cs and TestVram.cs call: buffers are plain
// managed arrays, and shaders run on the processor, one Execute call per thread id, in parallel.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ComputeSharp;

/// <summary>La seule « carte » offerte : le processeur, qui exécute les shaders.</summary>
public sealed class GraphicsDevice
{
    private static readonly GraphicsDevice Processeur = new();

    private GraphicsDevice() { }

    public string Name => "Processeur (remplace la carte DirectX 12)";
    public bool IsHardwareAccelerated => false;
    public ulong DedicatedMemorySize => 0;

    public static IEnumerable<GraphicsDevice> EnumerateDevices() => [Processeur];
    public static GraphicsDevice GetDefault() => Processeur;

    /// <summary>Copie les données, comme un envoi vers la mémoire de la carte.</summary>
    public ReadOnlyBuffer<T> AllocateReadOnlyBuffer<T>(T[] data) where T : unmanaged
        => new((T[])data.Clone());

    public ReadWriteBuffer<T> AllocateReadWriteBuffer<T>(int length) where T : unmanaged
        => new(new T[length]);

    /// <summary>Exécute le shader pour chaque identifiant de 0 à x - 1, par blocs en parallèle.</summary>
    public void For<T>(int x, in T shader) where T : struct, IComputeShader
    {
        // Blocks keep the per-id cost to one Execute call; eight blocks per core balance the load.
        int bloc = Math.Max(4096, (x + Environment.ProcessorCount * 8 - 1) / (Environment.ProcessorCount * 8));
        int blocs = (x + bloc - 1) / bloc;
        T copie = shader;
        Parallel.For(0, blocs, b =>
        {
            T s = copie;
            int fin = Math.Min(x, (b + 1) * bloc);
            for (int i = b * bloc; i < fin; i++)
            {
                ThreadIds.x = i;
                s.Execute();
            }
        });
    }
}

public sealed class ReadOnlyBuffer<T>(T[] donnees) : IDisposable where T : unmanaged
{
    public T this[int i] => donnees[i];
    public void Dispose() { }
}

public sealed class ReadWriteBuffer<T>(T[] donnees) : IDisposable where T : unmanaged
{
    public ref T this[int i] => ref donnees[i];
    public void CopyTo(T[] destination) => Array.Copy(donnees, destination, donnees.Length);
    public void CopyFrom(T[] source) => Array.Copy(source, donnees, source.Length);
    public void Dispose() { }
}

public interface IComputeShader
{
    void Execute();
}

public static class ThreadIds
{
    [ThreadStatic] internal static int x;

    /// <summary>Identifiant du fil qui exécute le shader en ce moment (posé par For).</summary>
    public static int X => x;
}

public static class Hlsl
{
    public static float Mad(float a, float b, float c) => a * b + c;
    public static float Sin(float x) => (float)SinusDouble(x);
    public static float Cos(float x) => (float)SinusDouble(x + Math.PI / 2);
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
    public static float Abs(float x) => Math.Abs(x);
    public static float Frac(float x) => x - (float)Math.Floor(x);
    public static void InterlockedAdd(ref int destination, int valeur) => Interlocked.Add(ref destination, valeur);

    // Math.Sin and Math.Cos cost about 40 ns a call under Mono, three times this version, which
    // brings x back to [-π/2, π/2] and sums the Taylor series up to x^15 in double. Rounded to
    // float, the result matches Math.Sin to within one unit in the last place.
    private static double SinusDouble(double x)
    {
        x -= Math.Floor(x / (2 * Math.PI) + 0.5) * (2 * Math.PI);
        if (x > Math.PI / 2) x = Math.PI - x;
        else if (x < -Math.PI / 2) x = -Math.PI - x;
        double x2 = x * x;
        return x * (1 + x2 * (-1.0 / 6 + x2 * (1.0 / 120 + x2 * (-1.0 / 5040 + x2 * (1.0 / 362880
            + x2 * (-1.0 / 39916800 + x2 * (1.0 / 6227020800 + x2 * (-1.0 / 1307674368000))))))));
    }
}

public enum DefaultThreadGroupSizes { X }

[AttributeUsage(AttributeTargets.Struct)]
public sealed class ThreadGroupSizeAttribute : Attribute
{
    public ThreadGroupSizeAttribute(DefaultThreadGroupSizes taille) { }
}

[AttributeUsage(AttributeTargets.Struct)]
public sealed class GeneratedComputeShaderDescriptorAttribute : Attribute;
