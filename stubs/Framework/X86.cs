// Stand-in for System.Runtime.Intrinsics.X86 (.NET Core 3.0+), missing from Mono and net48. Mono
// runs no hardware intrinsics, so IsSupported is false; the members still compute lane by lane.
namespace System.Runtime.Intrinsics.X86;

internal static class Avx
{
    public static bool IsSupported => false;
    public static Vector256<double> Add(Vector256<double> left, Vector256<double> right) =>
        Vector256.ParVoie(left, right, default, static (a, b, _) => a + b);
    public static Vector256<double> Multiply(Vector256<double> left, Vector256<double> right) =>
        Vector256.ParVoie(left, right, default, static (a, b, _) => a * b);
}

internal static class Avx2
{
    public static bool IsSupported => false;
}

internal static class Fma
{
    public static bool IsSupported => false;
    public static Vector256<double> MultiplyAdd(Vector256<double> a, Vector256<double> b, Vector256<double> c) =>
        Vector256.ParVoie(a, b, c, Math.FusedMultiplyAdd);
}
