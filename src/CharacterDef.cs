/*
 * Wraps a native character definition handle and loads its animations through managed file
 * callbacks. CreateCharacterDef reads a bundle file, pins it while native code builds the
 * definition, wraps the result and then has native code load animations from the bundle's
 * directory. During that load, native code calls the four static callbacks, which read animation
 * files into a per-thread table of pinned byte arrays and report their sizes and pointers.
 * Instance wrappers refuse to call native code once the handle is zero. PredictionData packs typed
 * values into Vector4 slots for Predict.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using Ixtarex.Util;
using Ixtarex.Templates;
using MonoTouch;

namespace Ixtarex.Engine
{
    public class CharacterDef : IDisposable, INativeReference
    {
        /// <summary>
        /// Signatures native code uses to open an animation file by name, query its byte size, get
        /// a pointer to its bytes and close it.
        /// </summary>
        public delegate void OpenAnimFileFunc(string animFileName);
        public delegate int GetAnimFileSizeFunc(string animFileName);
        public delegate IntPtr GetAnimFileFunc(string animFileName);
        public delegate void CloseAnimFileFunc(string animFileName);

        /// <summary>
        /// Maps each animation file name to its loaded bytes and the pin that keeps them fixed for
        /// native reads. The map is non-null only on the thread running CreateCharacterDef, and
        /// only during LoadAnimations_private, so callbacks at any other time do nothing.
        /// </summary>
        static ThreadLocal<Dictionary<string, Tuple<byte[], PinnedPointer>>> animFiles = new ThreadLocal<Dictionary<string, Tuple<byte[], PinnedPointer>>>();

        /// <summary>
        /// Static fields keep these delegate instances reachable while the type is loaded; the
        /// static constructor hands them to native code as callbacks.
        /// </summary>
        static OpenAnimFileFunc OpenAnimFileFuncDelegate = new OpenAnimFileFunc(OnOpenAnimFileFunc);
        static GetAnimFileSizeFunc GetAnimFileSizeFuncDelegate = new GetAnimFileSizeFunc(OnGetAnimFileSizeFunc);
        static GetAnimFileFunc GetAnimFileFuncDelegate = new GetAnimFileFunc(OnGetAnimFileFunc);
        static CloseAnimFileFunc CloseAnimFileFuncDelegate = new CloseAnimFileFunc(OnCloseAnimFileFunc);

        /// <summary>
        /// Native object handle; it becomes zero after CloseHandle, and every wrapper method checks
        /// for that.
        /// </summary>
        [TemplateIgnore]
        IntPtr self;
        /// <summary>
        /// Makes Dispose2 act only once, whether it is reached from Dispose or the finalizer.
        /// </summary>
        bool disposed;

        [DllImport(NativeMorpheme.DllName, EntryPoint = "CharacterDef_Destruct", CallingConvention = CallingConvention.Cdecl)]
        static extern void CharacterDef_Destruct(IntPtr self);

        [DllImport(NativeMorpheme.DllName, EntryPoint = "CharacterDef_Construct", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CharacterDef_Construct(IntPtr characterDef);

        [DllImport(NativeMorpheme.DllName, EntryPoint = "CharacterDef_GetRigIndex", CallingConvention = CallingConvention.Cdecl)]
        static extern int CharacterDef_GetRigIndex(IntPtr self, string rigName);

        [DllImport(NativeMorpheme.DllName, EntryPoint = "CharacterDef_GetPhysicsRigDef_private", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CharacterDef_GetPhysicsRigDef_private(IntPtr self, string rigName);

        [DllImport(NativeMorpheme.DllName, EntryPoint = "CharacterDef_LoadAnimations_private", CallingConvention = CallingConvention.Cdecl)]
        static extern void CharacterDef_LoadAnimations_private(IntPtr self, string animFilesDirectory);

        [DllImport(NativeMorpheme.DllName, EntryPoint = "CharacterDef_GetNodeIDFromNodeName", CallingConvention = CallingConvention.Cdecl)]
        static extern int CharacterDef_GetNodeIDFromNodeName(IntPtr self, string nodeName);

        [DllImport(NativeMorpheme.DllName, EntryPoint = "CharacterDef_Prediction_private", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool CharacterDef_Prediction_private(IntPtr self, int nodeId, string modelName, string rigName, IntPtr dataTypeArray, IntPtr dataArray, int numberOfDataEntries);

        [DllImport(NativeMorpheme.DllName, EntryPoint = "CharacterDef_SetNativeCallbacks", CallingConvention = CallingConvention.Cdecl)]
        static extern void CharacterDef_SetNativeCallbacks(OpenAnimFileFunc openAnimFileFunc, GetAnimFileSizeFunc getAnimFileSizeFunc, GetAnimFileFunc getAnimFileFunc, CloseAnimFileFunc closeAnimFileFunc);

        [DllImport(NativeMorpheme.DllName, EntryPoint = "CharacterDef_CreateCharacterDef_private", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CharacterDef_CreateCharacterDef_private(IntPtr bundle, int bundleSize, string filepath);

        /// <summary>
        /// Registers the file callbacks before any member of the type is used, so native animation
        /// loading can reach the managed readers.
        /// </summary>
        static CharacterDef()
        {
            SetNativeCallbacks(OpenAnimFileFuncDelegate, GetAnimFileSizeFuncDelegate, GetAnimFileFuncDelegate, CloseAnimFileFuncDelegate);
        }

        /// <summary>
        /// When false, CloseHandle leaves the native object alone, and InitSelf also suppresses the
        /// finalizer.
        /// </summary>
        bool autoDestroy = true;

        /// <summary>
        /// Calls CharacterDef_Construct on the given native definition, and this instance owns the
        /// handle it returns.
        /// </summary>
        internal CharacterDef(IntPtr nativeCharacterDef)
        {
            ConstructNative(nativeCharacterDef); 
        }

        /// <summary>
        /// True when the native lookup yields a non-zero pointer for the rig name; throws
        /// ObjectDisposedException after disposal.
        /// </summary>
        public bool HasPhysicsRigDef(string rigName)
        {
            return GetPhysicsRigDef_private(rigName) != IntPtr.Zero;
        }

        /// <summary>
        /// Wraps whatever pointer the lookup returns without checking it; HasPhysicsRigDef tells
        /// whether the name resolves.
        /// </summary>
        public PhysicsRigDef GetPhysicsRigDef(string rigName)
        {
            return new PhysicsRigDef(GetPhysicsRigDef_private(rigName));
        }
        
        /// <summary>
        /// Returns null after logging a warning when native creation yields zero. The bundle bytes
        /// stay pinned only for the native create call.
        /// </summary>
        public static CharacterDef CreateCharacterDef(string filePath)
        {
            // Animations are loaded relative to the bundle's folder; for "Characters/hero.bin"
            // this is "Characters".
            var dir = System.IO.Path.GetDirectoryName(filePath);
            byte[] bundle = AssetStream.ReadAllBytes(filePath);
            using (PinnedPointer bundlePointer = new PinnedPointer(bundle))
            {
               var ptr = CreateCharacterDef_private(bundlePointer, bundle.Length, filePath); 
                if (ptr != IntPtr.Zero)
                {
                    var def = new CharacterDef(ptr);
                    // A fresh table gives the callbacks somewhere to store files opened during
                    // this load.
                    animFiles.Value = new Dictionary<string, Tuple<byte[], PinnedPointer>>();
                    try
                    {
                        def.LoadAnimations_private(dir);
                    }
                    finally
                    {
                        // Runs even if loading throws. It unpins files that native code never
                        // closed, then sets the table to null so later callbacks are no-ops.
                        foreach (var anim in animFiles.Value)
                            anim.Value.Item2.Dispose();
                        animFiles.Value = null;
                    }
                    return def;
                }
            }
            // Reached only when native creation returned zero.
            Log.Warning(string.Format("MORPHEME UNABLE TO LOAD: {0}", filePath));
            return null;
        }

        /// <summary>
        /// Resolves the node name through native lookup on every call, then uses the id overload.
        /// </summary>
        public bool Predict(string nodeName, string modelName, string rigName, PredictionData predictionData)
        {
            return Predict(GetNodeIDFromNodeName(nodeName), modelName, rigName, predictionData);
        }

        public bool Predict(int nodeId, string modelName, string rigName, PredictionData predictionData)
        {
            // Both arrays are pinned only until the native call returns, so the pointers it
            // receives are valid only for that call. Count is the data array length.
            using (var data = new PinnedPointer(predictionData.data))
            using (var t = new PinnedPointer(predictionData.dataType))
                return Prediction_private(nodeId, modelName, rigName, t, data, predictionData.Count);
        }

        /// <summary>
        /// Reads a file only the first time its name is opened during a load; repeat opens reuse
        /// the entry. The name is passed unchanged to AssetStream.ReadAllBytes.
        /// </summary>
        [MonoPInvokeCallback(typeof(OpenAnimFileFunc))]
        static void OnOpenAnimFileFunc(string animFileName)
        {
            if (animFiles.Value != null && !animFiles.Value.ContainsKey(animFileName))
            {
                var data = AssetStream.ReadAllBytes(animFileName);
                animFiles.Value.Add(animFileName, new Tuple<byte[], PinnedPointer>(data , new PinnedPointer(data)));
            }
        }

        /// <summary>
        /// Byte length of an opened file, or 0 when the name is not open or no load is running.
        /// </summary>
        [MonoPInvokeCallback(typeof(GetAnimFileSizeFunc))]
        static int OnGetAnimFileSizeFunc(string animFileName)
        {
            if (animFiles.Value != null && animFiles.Value.ContainsKey(animFileName))
            {
                return animFiles.Value[animFileName].Item1.Length;
            }
            return 0;
        }

        /// <summary>
        /// Returns the pinned bytes' address through PinnedPointer's IntPtr conversion, or zero
        /// when the name is not open.
        /// </summary>
        [MonoPInvokeCallback(typeof(GetAnimFileFunc))]
        static IntPtr OnGetAnimFileFunc(string animFileName)
        {
            if (animFiles.Value != null && animFiles.Value.ContainsKey(animFileName))
            {
                return animFiles.Value[animFileName].Item2;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Unpins and forgets the file, so later size and pointer queries return 0 and zero until
        /// it is opened again.
        /// </summary>
        [MonoPInvokeCallback(typeof(CloseAnimFileFunc))]
        static void OnCloseAnimFileFunc(string animFileName)
        {
            if (animFiles.Value != null && animFiles.Value.ContainsKey(animFileName))
            {
                animFiles.Value[animFileName].Item2.Dispose();
                animFiles.Value.Remove(animFileName);
            }
        }

        /// <summary>
        /// Explicit INativeReference access to the handle; each wrapper reads the handle through
        /// this property.
        /// </summary>
        [TemplateIgnore]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Raised only on explicit disposal, never from the finalizer.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// Stores the handle and ownership flag; with autoDestroy false the finalizer is
        /// suppressed, since there would be nothing to destruct.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy)
                GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructs only an owned, non-zero handle, then zeroes it so wrappers throw afterwards.
        /// </summary>
        void CloseHandle()
        {
            if (self != IntPtr.Zero && autoDestroy)
            {
                CharacterDef_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Explicit disposal raises Disposing and releases the handle; the finalizer is then
        /// suppressed because nothing remains to do.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// The disposing flag is true from Dispose and false from the finalizer. Event handlers run
        /// only when it is true, but the handle is closed in both cases.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    var handler = Disposing;
                    if (handler != null)
                        handler();
                }
                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// An instance that is never disposed destructs its native object when it is finalized.
        /// </summary>
        ~CharacterDef()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Virtual so a subclass can obtain its native object differently; the base version owns
        /// what CharacterDef_Construct returns.
        /// </summary>
        protected virtual void ConstructNative(IntPtr characterDef)
        {
            InitSelf(CharacterDef_Construct(characterDef), true);
        }

        /// <summary>
        /// Returns the native rig index for the name; after disposal it logs and throws
        /// ObjectDisposedException.
        /// </summary>
        public int GetRigIndex(string rigName)
        {
            IntPtr nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                Log.Error("CharacterDef", "Failed to call CharacterDef_GetRigIndex. CharacterDef is disposed.", new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_GetRigIndex. CharacterDef is disposed."));
                throw new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_GetRigIndex. CharacterDef is disposed.");
            }
            return CharacterDef_GetRigIndex(nativeSelf, rigName);
        }

        /// <summary>
        /// Raw native lookup behind HasPhysicsRigDef and GetPhysicsRigDef, guarded like the other
        /// wrappers.
        /// </summary>
        protected IntPtr GetPhysicsRigDef_private(string rigName)
        {
            IntPtr nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                Log.Error("CharacterDef", "Failed to call CharacterDef_GetPhysicsRigDef_private. CharacterDef is disposed.", new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_GetPhysicsRigDef_private. CharacterDef is disposed."));
                throw new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_GetPhysicsRigDef_private. CharacterDef is disposed.");
            }
            return CharacterDef_GetPhysicsRigDef_private(nativeSelf, rigName);
        }

        /// <summary>
        /// Native loading here triggers the static file callbacks, so animFiles must be set on this
        /// thread first.
        /// </summary>
        protected void LoadAnimations_private(string animFilesDirectory)
        {
            IntPtr nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                Log.Error("CharacterDef", "Failed to call CharacterDef_LoadAnimations_private. CharacterDef is disposed.", new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_LoadAnimations_private. CharacterDef is disposed."));
                throw new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_LoadAnimations_private. CharacterDef is disposed.");
            }
            CharacterDef_LoadAnimations_private(nativeSelf, animFilesDirectory);
        }

        /// <summary>
        /// Native node id for a name, used by the name-based Predict.
        /// </summary>
        public int GetNodeIDFromNodeName(string nodeName)
        {
            IntPtr nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                Log.Error("CharacterDef", "Failed to call CharacterDef_GetNodeIDFromNodeName. CharacterDef is disposed.", new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_GetNodeIDFromNodeName. CharacterDef is disposed."));
                throw new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_GetNodeIDFromNodeName. CharacterDef is disposed.");
            }
            return CharacterDef_GetNodeIDFromNodeName(nativeSelf, nodeName);
        }

        /// <summary>
        /// Pointers must refer to pinned memory for the call's duration, as Predict arranges.
        /// </summary>
        protected bool Prediction_private(int nodeId, string modelName, string rigName, IntPtr dataTypeArray, IntPtr dataArray, int numberOfDataEntries)
        {
            IntPtr nativeSelf = ((INativeReference)this).Self;
            if (nativeSelf == IntPtr.Zero)
            {
                Log.Error("CharacterDef", "Failed to call CharacterDef_Prediction_private. CharacterDef is disposed.", new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_Prediction_private. CharacterDef is disposed."));
                throw new ObjectDisposedException("CharacterDef", "Failed to call CharacterDef_Prediction_private. CharacterDef is disposed.");
            }
            return CharacterDef_Prediction_private(nativeSelf, nodeId, modelName, rigName, dataTypeArray, dataArray, numberOfDataEntries);
        }

        /// <summary>
        /// The static constructor passes this class's handlers here. Delegates from other callers
        /// need to stay referenced by those callers, as the static fields do for the defaults.
        /// </summary>
        public static void SetNativeCallbacks(OpenAnimFileFunc openAnimFileFunc, GetAnimFileSizeFunc getAnimFileSizeFunc, GetAnimFileFunc getAnimFileFunc, CloseAnimFileFunc closeAnimFileFunc)
        {
            CharacterDef_SetNativeCallbacks(openAnimFileFunc, getAnimFileSizeFunc, getAnimFileFunc, closeAnimFileFunc);
        }

        /// <summary>
        /// The bundle pointer must stay pinned while this runs; CreateCharacterDef pins it.
        /// </summary>
        protected static IntPtr CreateCharacterDef_private(IntPtr bundle, int bundleSize, string filepath)
        {
            return CharacterDef_CreateCharacterDef_private(bundle, bundleSize, filepath);
        }

        /// <summary>
        /// Each entry is one Vector4 plus a type code. A float uses X, a Vector3 uses X, Y and Z
        /// with W set to 0, and a quaternion uses all four components.
        /// </summary>
        public class PredictionData
        {
            internal Vector4[] data;
            internal int[] dataType;
            public int Count {get{ return data.Length;}}

            /// <summary>
            /// These integer values, 0, 1 and 2, are what the type array carries to native
            /// prediction.
            /// </summary>
            private enum PredictionDataType
            {
                Float,
                Vector3,
                Quaternion,
            };

            /// <summary>
            /// New entries are zero vectors with type code 0, which reads as Float.
            /// </summary>
            public PredictionData(int numberOfEntries)
            {
                data = new Vector4[numberOfEntries];
                dataType = new int[numberOfEntries];
            }

            /// <summary>
            /// Getters check the stored type code with Log.Assert before reading components.
            /// </summary>
            public float GetFloat(int index)
            {
                Log.Assert(dataType[index] == (int)PredictionDataType.Float);
                return data[index].X;
            }

            public void SetFloat(int index, float value)
            {
                // Setters overwrite the type code, so a slot can switch type.
                dataType[index] = (int)PredictionDataType.Float;
                data[index] = new Vector4(value, 0, 0, 0);
            }

            public Vector3 GetVector3(int index)
            {
                Log.Assert(dataType[index] == (int)PredictionDataType.Vector3);
                return new Vector3(data[index].X, data[index].Y, data[index].Z);
            }
            
            public void SetVector3(int index, Vector3 value)
            {
                dataType[index] = (int)PredictionDataType.Vector3;
                // W is zeroed so the slot holds only the vector.
                data[index] = new Vector4(value, 0);
            }

            public Quaternion GetQuaternion(int index)
            {
                Log.Assert(dataType[index] == (int)PredictionDataType.Quaternion);
                // Components are copied straight back from X, Y, Z and W in the order
                // SetQuaternion stored them.
                return new Quaternion { X = data[index].X, Y = data[index].Y, Z = data[index].Z, W = data[index].W };
            }

            public void SetQuaternion(int index, Quaternion value)
            {
                dataType[index] = (int)PredictionDataType.Quaternion;
                data[index] = new Vector4(value.X, value.Y, value.Z, value.W);
            }
        }
    }
}
