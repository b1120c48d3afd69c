/*
 * Wraps a native rig-definition object behind an IntPtr handle that this instance owns and
 * releases on Dispose or finalization. The internal constructor passes an existing native pointer
 * to PhysicsRigDef_Construct and keeps the returned handle. Every accessor reads the handle
 * through INativeReference.Self. If the handle is zero, it logs and throws
 * ObjectDisposedException; otherwise it forwards to the matching native export. Strings are read
 * as ANSI from returned pointers, and struct results are written by native code into a local whose
 * address is passed. Count methods give the index ranges that GetBone walks for the capsule and
 * box getters.
 */
using System;

namespace Ixtarex.Engine
{
    public partial class PhysicsRigDef : IDisposable, INativeReference
    {
        /// <summary>
        /// Native handle; zero means never set or already released, and every accessor treats zero
        /// as disposed.
        /// </summary>
        [Ixtarex.Templates.TemplateIgnoreAttribute(true)]
        IntPtr self;
        /// <summary>
        /// Set by the first completed Dispose2, so later Dispose calls and the finalizer do
        /// nothing.
        /// </summary>
        bool disposed;
        
        /// <summary>
        /// Frees the native object; called only from CloseHandle, and only for owned handles.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void PhysicsRigDef_Destruct(System.IntPtr self);
        
        /// <summary>
        /// Returns a new native handle built from the given native pointer; ConstructNative stores
        /// the result as self.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern System.IntPtr PhysicsRigDef_Construct(System.IntPtr physicsRigDef);
        
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int PhysicsRigDef_GetNumberOfBones(System.IntPtr self);
        
        /// <summary>
        /// Returns a pointer to an ANSI string that the wrapper reads with PtrToStringAnsi and
        /// never frees.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern System.IntPtr PhysicsRigDef_GetBoneName_private(System.IntPtr self, int boneIndex);
        
        /// <summary>
        /// Returns the Transform struct by value instead of through an out pointer like the shape
        /// getters.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern Transform PhysicsRigDef_GetBoneTransform_private(System.IntPtr self, int boneIndex);
        
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int PhysicsRigDef_GetNumberOfCapsuleShapes(System.IntPtr self, int boneIndex);
        
        /// <summary>
        /// Writes one capsule into the memory at ret; the caller supplies the address of a
        /// CapsuleShape local.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void PhysicsRigDef_GetCapsule(System.IntPtr self, int boneIndex, int capsuleIndex, System.IntPtr ret);
        
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int PhysicsRigDef_GetNumberOfBoxShapes(System.IntPtr self, int boneIndex);
        
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void PhysicsRigDef_GetBox(System.IntPtr self, int boneIndex, int boxIndex, System.IntPtr ret);
        
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int PhysicsRigDef_GetNumberOfJoints(System.IntPtr self);
        
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern System.IntPtr PhysicsRigDef_GetJointName_private(System.IntPtr self, int jointIndex);
        
        /// <summary>
        /// Writes one JointData into the memory at ret, so the managed struct layout must match
        /// what native code writes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(NativeMorpheme.DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void PhysicsRigDef_GetJointData_private(System.IntPtr self, int jointIndex, System.IntPtr ret);
        
        /// <summary>
        /// When false, CloseHandle leaves the native object alone and self keeps its value, so
        /// accessors still work after Dispose; it starts true.
        /// </summary>
        bool autoDestroy = true;

        #region handle
        /// <summary>
        /// Raised only from an explicit Dispose and before the handle closes, so subscribers still
        /// see a live native object.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// Adopts a handle. With autoDestroy false the instance does not own the object, so
        /// finalization is suppressed at once because the finalizer would have nothing to free.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true) {
            self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Destroys and zeroes the handle only when it is owned and non-zero, so a second call does
        /// nothing.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero && autoDestroy)
            {
                PhysicsRigDef_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs the managed cleanup path, then suppresses the finalizer because the handle is
        /// already closed.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Routes through the explicit interface implementation so both ways of disposing share one
        /// body.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// disposing is true for an explicit Dispose, where the Disposing event may run; the
        /// finalizer passes false and only closes the handle.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Copying to a local keeps the null check and the call on the same delegate
                    // even if a subscriber leaves in between.
                    var handler = Disposing;
                    if (handler != null)
                    {
                        // If a handler throws, CloseHandle and the disposed flag are skipped, so
                        // the handle stays open.
                        handler();
                    }
                }
                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// Runs only for instances whose finalization was not suppressed, that is owning ones never
        /// explicitly disposed.
        /// </summary>
        ~PhysicsRigDef()
        {
            Dispose2(false);
        }
        #endregion// handle

        #region Constructor
        /// <summary>
        /// Creates the wrapper from an existing native pointer; ConstructNative obtains the handle
        /// that this instance owns.
        /// </summary>
        internal PhysicsRigDef(System.IntPtr nativePhysicsRigDef)
        {
            ConstructNative(nativePhysicsRigDef);
        }

        /// <summary>
        /// Virtual and called from the constructor, so an override runs before the derived class's
        /// own constructor body.
        /// </summary>
        protected virtual void ConstructNative(System.IntPtr physicsRigDef)
        {
            InitSelf(PhysicsRigDef_Construct(physicsRigDef), true);
        }
        #endregion //Constructor

        #region Methods
        public int GetNumberOfBones()
        {
            // The guard below is repeated in every accessor: a zero handle is logged and rejected
            // before any native call is made.
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfBones. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfBones. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfBones. PhysicsRigDef is disposed.");
            }
            return PhysicsRigDef_GetNumberOfBones(_self);
        }

        protected string GetBoneName_private(int boneIndex)
        {
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetBoneName_private. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetBoneName_private. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetBoneName_private. PhysicsRigDef is disposed.");
            }
            // A zero pointer from native code yields null here rather than an empty string.
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(PhysicsRigDef_GetBoneName_private(_self, boneIndex));
        }

        protected Transform GetBoneTransform_private(int boneIndex)
        {
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetBoneTransform_private. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetBoneTransform_private. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetBoneTransform_private. PhysicsRigDef is disposed.");
            }
            return PhysicsRigDef_GetBoneTransform_private(_self, boneIndex);
        }

        /// <summary>
        /// GetBone requests capsule indexes 0 through this count minus one.
        /// </summary>
        public int GetNumberOfCapsuleShapes(int boneIndex)
        {
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfCapsuleShapes. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfCapsuleShapes. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfCapsuleShapes. PhysicsRigDef is disposed.");
            }
            return PhysicsRigDef_GetNumberOfCapsuleShapes(_self, boneIndex);
        }

        public CapsuleShape GetCapsule(int boneIndex, int capsuleIndex)
        {
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetCapsule. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetCapsule. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetCapsule. PhysicsRigDef is disposed.");
            }
            // ret is a stack local, so its address needs no pinning; the default value only
            // survives if native code writes nothing.
            CapsuleShape ret = default(CapsuleShape);
            unsafe
            {
                PhysicsRigDef_GetCapsule(_self, boneIndex, capsuleIndex, new IntPtr(&ret));
            }
            return ret;
        }

        /// <summary>
        /// GetBone requests box indexes 0 through this count minus one.
        /// </summary>
        public int GetNumberOfBoxShapes(int boneIndex)
        {
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfBoxShapes. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfBoxShapes. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfBoxShapes. PhysicsRigDef is disposed.");
            }
            return PhysicsRigDef_GetNumberOfBoxShapes(_self, boneIndex);
        }

        public BoxShape GetBox(int boneIndex, int boxIndex)
        {
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetBox. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetBox. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetBox. PhysicsRigDef is disposed.");
            }
            // Filled in place by native code through the address passed below, as in GetCapsule.
            BoxShape ret = default(BoxShape);
            unsafe
            {
                PhysicsRigDef_GetBox(_self, boneIndex, boxIndex, new IntPtr(&ret));
            }
            return ret;
        }

        /// <summary>
        /// Number of joints reported by the native rig; GetJoint takes an index into this range.
        /// </summary>
        public int GetNumberOfJoints()
        {
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfJoints. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfJoints. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetNumberOfJoints. PhysicsRigDef is disposed.");
            }
            return PhysicsRigDef_GetNumberOfJoints(_self);
        }

        protected string GetJointName_private(int jointIndex)
        {
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetJointName_private. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetJointName_private. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetJointName_private. PhysicsRigDef is disposed.");
            }
            // The raw name may contain "Limit", which GetJoint strips.
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(PhysicsRigDef_GetJointName_private(_self, jointIndex));
        }

        protected JointData GetJointData_private(int jointIndex)
        {
            var _self = ((INativeReference)this).Self;
            if (_self == IntPtr.Zero)
            {
                Ixtarex.Log.Error("PhysicsRigDef", "Failed to call PhysicsRigDef_GetJointData_private. PhysicsRigDef is disposed.", new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetJointData_private. PhysicsRigDef is disposed."), null);
                throw new ObjectDisposedException("PhysicsRigDef", "Failed to call PhysicsRigDef_GetJointData_private. PhysicsRigDef is disposed.");
            }
            // Native code overwrites this local through its address, which is why the method needs
            // an unsafe block.
            JointData ret = default(JointData);
            unsafe
            {
                PhysicsRigDef_GetJointData_private(_self, jointIndex, new IntPtr(&ret));
            }
            return ret;
        }
        #endregion //Methods


        #region Properties

        /// <summary>
        /// Explicit implementation, so the raw handle is reachable only through INativeReference,
        /// which is how every accessor reads it.
        /// </summary>
        [Ixtarex.Templates.TemplateIgnoreAttribute(true)]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        #endregion //Properties
    }
}
