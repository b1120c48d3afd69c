using System;

namespace Ixtarex
{
    /// <summary>
    /// A managed wrapper around a native object.
    /// </summary>
    public interface INativeReference
    {
        IntPtr Self { get; }
    }
}
