/*
 * Declares one read-only Boolean that implementers expose to say whether to override.
 */
using System;

namespace Ixtarex.Engine
{
    public interface IBoneOverrideStatus
    {
        Boolean ShouldOverride
        {
            get;
        }
    }
}
