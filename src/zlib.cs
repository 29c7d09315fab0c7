/*
 * Declares a managed layout of zlib's inflate stream and P/Invoke bindings to zlib.dll's
 * decompression functions, plus kernel32's memory copy. A stream is set up with inflateInit, fed
 * through inflate (optionally reused via inflateReset), and released with inflateEnd, while
 * uncompress decompresses a whole buffer in one call.
 */
using System;
using System.Runtime.InteropServices;

namespace SinConverter
{
    /// <summary>
    /// zlib's z_stream. uLong is pointer-sized on 64-bit Linux and 32-bit on 32-bit Windows,
    /// so UIntPtr keeps the size that inflateInit_ checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct z_stream
    {
        /// <summary>
        /// inflate advances next_in and lowers avail_in as it consumes input, so the struct must be
        /// passed by ref between calls.
        /// </summary>
        public byte* next_in;
        public uint avail_in;
        public UIntPtr total_in;
        public byte* next_out;
        /// <summary>
        /// inflate writes at next_out and lowers avail_out, and it returns Z_BUF_ERROR when neither
        /// input nor output space allows progress.
        /// </summary>
        public uint avail_out;
        public UIntPtr total_out;
        public IntPtr msg;
        /// <summary>
        /// Set by inflateInit_ to zlib's private state, which inflateEnd frees.
        /// </summary>
        public IntPtr state;
        /// <summary>
        /// A zero zalloc or zfree makes zlib use its default allocator.
        /// </summary>
        public IntPtr zalloc;
        public IntPtr zfree;
        public IntPtr opaque;
        public int data_type;
        public UIntPtr adler;
        public UIntPtr reserved;
    }

    public class zlib
    {
        // #define Z_OK
        public const int Z_OK = 0;
        private const string ZLIB_VERSION = "1.2.3";
        // #define Z_NO_FLUSH
        public const int Z_NO_FLUSH = 0;
        // #define Z_BUF_ERROR
        public const int Z_BUF_ERROR = -5;

        [DllImport("zlib.dll", EntryPoint = "inflateReset", CallingConvention = CallingConvention.Cdecl)]
        public static extern int inflateReset(ref z_stream strm);

        [DllImport("zlib.dll", EntryPoint = "inflate", CallingConvention = CallingConvention.Cdecl)]
        public static extern int inflate(ref z_stream strm, int flush);

        [DllImport("zlib.dll", EntryPoint = "uncompress", CallingConvention = CallingConvention.Cdecl)]
        public static extern int uncompress(byte[] dest, ref uint destLen, byte[] source, uint sourceLen);

        [DllImport("zlib.dll", EntryPoint = "inflateInit_", CallingConvention = CallingConvention.Cdecl)]
        private static extern int inflateInit_(ref z_stream strm, [MarshalAs(UnmanagedType.LPStr)] string version, int stream_size);

        [DllImport("zlib.dll", EntryPoint = "inflateEnd", CallingConvention = CallingConvention.Cdecl)]
        public static extern int inflateEnd(ref z_stream strm);

        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static unsafe extern void CopyMemory(void* Destination, void* Source, uint Length);

        public static int inflateInit(ref z_stream strm)
        {
            // Marshal.SizeOf gives the unmanaged size, which zlib compares with its own
            // sizeof(z_stream) and rejects on mismatch.
            return inflateInit_(ref strm, ZLIB_VERSION, Marshal.SizeOf(typeof(z_stream)));
        }
    }
}
