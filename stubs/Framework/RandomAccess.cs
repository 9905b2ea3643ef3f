// Stand-in for File.OpenHandle and System.IO.RandomAccess (.NET 6+), missing from Mono and net48.
// Under Mono on Linux a file handle is the file descriptor: reads and writes are pread/pwrite.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace System.IO;

internal static class FileOpenHandle
{
    private const FileOptions SansCache = (FileOptions)0x20000000; // FILE_FLAG_NO_BUFFERING

    [DllImport("libc")] private static extern int fcntl(int fd, int cmd, int arg);
    [DllImport("libc")] private static extern int posix_fallocate64(int fd, long offset, long len);

    extension(File)
    {
        public static SafeFileHandle OpenHandle(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read,
            FileShare share = FileShare.Read, FileOptions options = FileOptions.None, long preallocationSize = 0)
        {
            // Mono's FileStream knows no FILE_FLAG_NO_BUFFERING: it becomes O_DIRECT, where the file
            // system takes it.
            var fs = new FileStream(path, mode, access, share, 1, options & ~SansCache);
            int fd = (int)fs.SafeFileHandle.DangerousGetHandle();
            try
            {
                int drapeaux;
                if ((options & SansCache) != 0 && (drapeaux = fcntl(fd, 3 /* F_GETFL */, 0)) >= 0)
                    fcntl(fd, 4 /* F_SETFL */, drapeaux | 0x4000 /* O_DIRECT on x86-64 */);
                if (preallocationSize > 0 && mode is not (FileMode.Open or FileMode.Append) && fs.Length == 0
                    && posix_fallocate64(fd, 0, preallocationSize) != 0)
                    fs.SetLength(preallocationSize);
            }
            catch { fs.Dispose(); throw; }
            // Mono's FileStream would close the descriptor itself; the returned handle owns it now.
            GC.SuppressFinalize(fs);
            var h = new SafeFileHandle((nint)fd, ownsHandle: true);
            // Linux can't add O_SYNC to an open descriptor: each write is followed by fdatasync.
            if ((options & FileOptions.WriteThrough) != 0) RandomAccess.EcritureDirecte.Add(h, h);
            return h;
        }
    }
}

internal static unsafe class RandomAccess
{
    internal static readonly ConditionalWeakTable<SafeFileHandle, object> EcritureDirecte = new();

    [DllImport("libc", SetLastError = true)] private static extern nint pread64(int fd, byte* buf, nuint count, long offset);
    [DllImport("libc", SetLastError = true)] private static extern nint pwrite64(int fd, byte* buf, nuint count, long offset);
    [DllImport("libc", SetLastError = true)] private static extern int fdatasync(int fd);

    public static int Read(SafeFileHandle handle, Span<byte> buffer, long fileOffset)
    {
        fixed (byte* p = buffer) return (int)Verifier(pread64(Fd(handle), p, (nuint)buffer.Length, fileOffset));
    }

    public static void Write(SafeFileHandle handle, ReadOnlySpan<byte> buffer, long fileOffset)
    {
        fixed (byte* p = buffer)
            for (int fait = 0; fait < buffer.Length; )
                fait += (int)Verifier(pwrite64(Fd(handle), p + fait, (nuint)(buffer.Length - fait), fileOffset + fait));
        if (EcritureDirecte.TryGetValue(handle, out _)) Verifier(fdatasync(Fd(handle)));
    }

    private static int Fd(SafeFileHandle h) =>
        h.IsClosed ? throw new ObjectDisposedException(nameof(SafeFileHandle)) : (int)h.DangerousGetHandle();

    private static nint Verifier(nint n) =>
        n >= 0 ? n : throw new IOException($"Erreur d'entrée-sortie sur le fichier (errno {Marshal.GetLastWin32Error()}).");
}
