// Stand-in for Math.FusedMultiplyAdd (.NET Core 3.0+), missing from Mono and net48.
using System.Runtime.InteropServices;

namespace System;

internal static class MathFma
{
    // glibc's fma rounds once, as the hardware instruction does.
    [DllImport("libm.so.6", EntryPoint = "fma")]
    private static extern double fma(double x, double y, double z);

    extension(Math)
    {
        public static double FusedMultiplyAdd(double x, double y, double z) => fma(x, y, z);
    }
}
