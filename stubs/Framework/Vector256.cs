// Stand-in for System.Runtime.Intrinsics.Vector256 (.NET Core 3.0+), missing from Mono and net48:
// 32 bytes holding lanes of T, handled one lane at a time.
namespace System.Runtime.Intrinsics;

internal unsafe struct Vector256<T> where T : unmanaged
{
    private fixed ulong octets[4];

    internal T this[int i]
    {
        get { fixed (ulong* p = octets) return *Voie(p, i); }
        set { fixed (ulong* p = octets) *Voie(p, i) = value; }
    }

    private static T* Voie(ulong* p, int i) =>
        (uint)i < 32 / sizeof(T) ? (T*)p + i : throw new ArgumentOutOfRangeException(nameof(i));
}

internal static class Vector256
{
    public static Vector256<double> Create(double value) => Create(value, value, value, value);

    public static Vector256<double> Create(double e0, double e1, double e2, double e3)
    {
        var v = new Vector256<double>();
        v[0] = e0; v[1] = e1; v[2] = e2; v[3] = e3;
        return v;
    }

    public static T GetElement<T>(this Vector256<T> vector, int index) where T : unmanaged => vector[index];

    internal static Vector256<double> ParVoie(Vector256<double> a, Vector256<double> b, Vector256<double> c,
        Func<double, double, double, double> f)
    {
        for (int i = 0; i < 4; i++) a[i] = f(a[i], b[i], c[i]);
        return a;
    }
}
