/*
 * Owns a block of unmanaged memory of the given size, taken from AllocHGlobal and freed on
 * Dispose; the block is not zeroed.
 */
using System;
using System.Runtime.InteropServices;

namespace Geode.WPF
{
    internal class NativeBuffer : IDisposable
    {
        public NativeBuffer(int size)
        {
            Handle = Marshal.AllocHGlobal(size);
        }

        public IntPtr Handle { get; }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Handle);
        }
    }
}
