using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Util
{
    /// <summary>
    /// Pins an array of blittable values so native code can use its address until Dispose.
    /// </summary>
    public class PinnedPointer : IDisposable
    {
        GCHandle handle;

        public PinnedPointer(Array array)
        {
            handle = GCHandle.Alloc(array, GCHandleType.Pinned);
        }

        public static implicit operator IntPtr(PinnedPointer pointer)
        {
            return pointer.handle.AddrOfPinnedObject();
        }

        public void Dispose()
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }
    }
}
