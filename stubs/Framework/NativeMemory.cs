// Stand-in for System.Runtime.InteropServices.NativeMemory (.NET 6+), missing from Mono and net48.
namespace System.Runtime.InteropServices;

internal static unsafe class NativeMemory
{
    // Over-allocates; the pointer AllocHGlobal gave is kept just before the aligned block.
    // alignment must be a power of two. AllocHGlobal throws OutOfMemoryException on failure.
    public static void* AlignedAlloc(nuint byteCount, nuint alignment)
    {
        nint brut = Marshal.AllocHGlobal(checked((nint)(byteCount + alignment + (nuint)sizeof(nint))));
        nint* bloc = (nint*)(((nuint)brut + (nuint)sizeof(nint) + alignment - 1) & ~(alignment - 1));
        bloc[-1] = brut;
        return bloc;
    }

    public static void AlignedFree(void* ptr)
    {
        if (ptr != null) Marshal.FreeHGlobal(((nint*)ptr)[-1]);
    }
}
