/*
 * Owns the native Morpheme runtime for a world, caches character network definitions by path, and
 * drives every registered MorphemeComponent through its per-tick update phases. The constructor
 * sets up the native side and its callbacks and creates one component list per Morpheme thread.
 * RegisterMorpheme places each component in the least-filled list. OnPhysicsUpdate runs
 * pre-simulation work and then the OnUpdate phases; OnPostUpdate runs post-simulation work, then
 * OnPostUpdateThread, then ResetMem. With multithreading on, every list after the first runs on a
 * world task while the first runs on the calling thread, and OnDestroy disposes the cached
 * networks before deinitializing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Ixtarex.Util;

using MonoTouch;

namespace Ixtarex.Engine
{
    public partial class MorphemeSystemComponent : Component
    {
        // Delegates to invoke on C++ side, needed to be kept alive even after routine ends
        static BeginProfilingFunc BeginProfilingFuncDelegate = new BeginProfilingFunc(OnBeginProfilingFunc);
        static EndProfilingFunc EndProfilingFuncDelegate = new EndProfilingFunc(OnEndProfilingFunc);
        static LogWarningFunc LogWarningFuncDelegate = new LogWarningFunc(OnLogWarningFunc);

        /// <summary>
        /// Cache of network definitions keyed by the platform-formatted path; lookup and disposal
        /// both lock on the dictionary itself.
        /// </summary>
        Dictionary<String, CharacterDef> networks = new Dictionary<string, CharacterDef>();

        /// <summary>
        /// One list per Morpheme thread, created in the constructor; when multithreading is on,
        /// list 0 is processed on the calling thread and the rest on tasks.
        /// </summary>
        List<List<MorphemeComponent>> morphemeComponents = new List<List<MorphemeComponent>>();

        /// <summary>
        /// Set by registration, recomputed on unregister and cleared in OnStart; while it is false
        /// OnPhysicsUpdate only raises StartMorphemeUpdateEvent and OnPostUpdate does nothing.
        /// </summary>
        bool shouldUpdate = false;
        bool autoDestroy = true;

        public MorphemeSystemComponent()
        {
            ConstructNative();

            // Set managed callbacks for native logging
            SetNativeCallbacks(BeginProfilingFuncDelegate, EndProfilingFuncDelegate, LogWarningFuncDelegate);

            // Removing the handler before adding it keeps this instance subscribed to ThreadInit
            // at most once.
            Engine.World.ThreadInit -= ThreadInit;
            Engine.World.ThreadInit += ThreadInit;

            // The number of lists equals MorphemeThreadCount, which fixes how many buckets
            // registration can balance components over.
            for (var i = 0; i < MorphemeThreadCount; i++)
            {
                morphemeComponents.Add(new List<MorphemeComponent>());
            }
        }

        public override void OnStart()
        {
            base.OnStart();
            // With the flag cleared here, components registered before start are not updated until
            // a later register or unregister call sets it again.
            shouldUpdate = false;
        }

        public void EnsureInitialization()
        {
            // Send runs Initialize on the application's synchronization context and waits for it,
            // so initialization has run when this returns.
            GameApplication.Instance.Context.Send(x => Initialize(), null);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();


            // Release all networks, waiting for it so Morpheme is deinitialized only after them
            World.Context.Send(x =>
            {
                lock (networks)
                {
                    foreach (KeyValuePair<string, CharacterDef> network in networks)
                    {
                        network.Value.Dispose();
                    }

                    networks.Clear();
                }
            }, null);


            // Deinitialize morpheme
            DeInitialize();
        }

        private void Initialize()
        {
            // Initialize and DeInitialize both check IsInitialized first, so repeated calls after
            // the first do nothing.
            if (!IsInitialized())
            {
                var physics = World.Physics;

                // The native runtime is given the world's physics world and heap allocator, so
                // World.Physics is read at this point.
                Initialize_private(physics.GetWorld(), physics.GetHeapAllocator());
            }
        }

        public void DeInitialize()
        {
            if (IsInitialized())
            {
                DeInitialize_private();
            }
        }

        public event EventHandler StartMorphemeUpdateEvent;

        // Division friend method based on registeration
        public int? RegisterMorpheme(MorphemeComponent morphemeComponent)
        {
            // Stays null when the component is already registered, which lets callers tell a new
            // registration from a repeat.
            int? index = null;

            if (!morphemeComponent.IsRegistered)
            {
                shouldUpdate = true;
                index = 0;
                // Picks the list with the fewest components, and the strict comparison keeps the
                // lowest index on ties; for example, counts [2,1,1] give index 1.
                for (int i = 1; i < morphemeComponents.Count; i++)
                {
                    if (morphemeComponents[index.Value].Count > morphemeComponents[i].Count)
                        index = i;
                }
                morphemeComponents[index.Value].Add(morphemeComponent);

                morphemeComponent.IsRegistered = true;
            }

            return index;
        }

        public void UnregisterMorpheme(MorphemeComponent morphemeComponent)
        {
            if (morphemeComponent.IsRegistered)
            {
                for (int i = 0; i < morphemeComponents.Count; i++)
                {
                    // Only the first list that holds the component is edited, matching
                    // registration, which adds it to exactly one list.
                    if (morphemeComponents[i].Exists(x => x == morphemeComponent))
                    {
                        morphemeComponents[i].Remove(morphemeComponent);
                        morphemeComponent.IsRegistered = false;
                        break;
                    }
                }

                // Recomputed across all lists, so updates turn off once the last component leaves.
                shouldUpdate = morphemeComponents.Any(x => x.Any());
            }
        }

        public CharacterDef GetCharacterNetwork(string networkPath)
        {
            // The path is normalized first, so every suffix variant of the same network shares one
            // cache entry.
            networkPath = GetFormatedPerPlatformNetworkFilename(networkPath);

            lock (networks)
            {
                if (!networks.ContainsKey(networkPath))
                {
                    // When creation returns null nothing is cached, and the lookup below then
                    // throws KeyNotFoundException.
                    CharacterDef characterNetwork = CharacterDef.CreateCharacterDef(networkPath);

                    if (characterNetwork != null)
                    {
                        networks.Add(networkPath, characterNetwork);
                    }
                }

                return networks[networkPath];
            }
        }

        /// <summary>
        /// Splits a list into consecutive chunks of at most nSize items, each copied by GetRange;
        /// five items with nSize 2 give chunks of 2, 2 and 1.
        /// </summary>
        public static List<List<T>> splitList<T>(List<T> locations, int nSize = 2)
        {
            var list = new List<List<T>>();

            for (int i = 0; i < locations.Count; i += nSize)
            {
                list.Add(locations.GetRange(i, System.Math.Min(nSize, locations.Count - i)));
            }

            return list;
        }

        public override void OnPhysicsUpdate()
        {
            base.OnPhysicsUpdate();

            // Raised on every physics tick, even when no components are registered.
            StartMorphemeUpdateEvent?.Invoke(this,EventArgs.Empty);

            if(!shouldUpdate)
                return;

            var delta = World.DeltaTime;

            // Native pre-simulation work runs before any component update, using the frame delta
            // in seconds.
            PreSimulationPhysics(delta.Seconds);

            // Call overriden OnUpdate
            if (MorphemeComponent.MorphemeUseMultithreading)
            {
                var currTasks = new List<Task>(morphemeComponents.Count);

                // Each non-empty list from index 1 onward gets its own world task, while list 0 is
                // processed on this thread in the meantime.
                for (int i = 1; i < morphemeComponents.Count; i++)
                {
                    if (morphemeComponents[i].Count > 0)
                    {
                        // Copies the loop index so that each closure reads its own list rather
                        // than the final value of i.
                        int ii = i;
                        currTasks.Add(World.RunTask(() =>
                        {
                            foreach (var component in morphemeComponents[ii])
                            {
                                component.OnUpdatePreThreaded();
                            }
                        }));
                    }
                }

                if (morphemeComponents.Count > 0)
                {
                    foreach (var component in morphemeComponents[0])
                    {
                        component.OnUpdatePreThreaded();
                    }
                }

                foreach (var task in currTasks)
                {
                    // A task still in the Created state has not been started, so it is run inline
                    // here under a lock on the task; Wait then blocks until it finishes, so all
                    // pre-threaded work is done before the next loop.
                    lock (task)
                    {
                        if (task.Status == TaskStatus.Created)
                        {
                            task.RunSynchronously();
                        }
                    }

                    task.Wait();
                }
                currTasks.Clear();

                // The remaining phases run serially on this thread in list order, and each
                // component completes all three before the next one starts.
                for (int i = 0; i < morphemeComponents.Count; i++)
                {
                    foreach (var component in morphemeComponents[i])
                    {
                        component.OnUpdateThreadedNotSafe();
                        component.OnUpdatePostThreaded();
                        component.OnUpdatePostThreadedNotSafe();
                    }
                }
            }
            else
            {
                // Without multithreading, each component runs all four phases in turn, list by
                // list.
                for (int i = 0; i < morphemeComponents.Count; i++)
                {
                    foreach (var component in morphemeComponents[i])
                    {
                        component.OnUpdatePreThreaded();
                        component.OnUpdateThreadedNotSafe();
                        component.OnUpdatePostThreaded();
                        component.OnUpdatePostThreadedNotSafe();
                    }
                }
            }
        }

        public override void OnPostUpdate()
        {
            base.OnPostUpdate();

            if(!shouldUpdate)
                return;

            var delta = World.DeltaTime;
            // Post-simulation work runs before any OnPostUpdateThread call, mirroring the order in
            // OnPhysicsUpdate.
            PostSimulationPhysics(delta.Seconds);

            // Uses the same split as OnPhysicsUpdate: later lists run on tasks and list 0 runs
            // here, and any task not yet started is run inline before the wait.
            if (MorphemeComponent.MorphemeUseMultithreading)
            {
                var currTasks = new List<Task>(morphemeComponents.Count);
                for (int i = 1; i < morphemeComponents.Count; i++)
                {
                    if (morphemeComponents[i].Count > 0)
                    {
                        int ii = i;
                        currTasks.Add(World.RunTask(() =>
                        {
                            foreach (var component in morphemeComponents[ii])
                            {
                                component.OnPostUpdateThread();
                            }
                        }));
                    }
                }

                if (morphemeComponents.Count > 0)
                {
                    foreach (var component in morphemeComponents[0])
                    {
                        component.OnPostUpdateThread();
                    }
                }

                foreach (var task in currTasks)
                {
                    lock (task)
                    {
                        if (task.Status == TaskStatus.Created)
                        {
                            task.RunSynchronously();
                        }
                    }

                    task.Wait();
                }
            }
            else
            {
                for (int i = 0; i < morphemeComponents.Count; i++)
                {
                    foreach (var component in morphemeComponents[i])
                    {
                        component.OnPostUpdateThread();
                    }
                }
            }

            // Runs only after every component's post update has finished, because all tasks were
            // waited on above.
            ResetMem();
        }

        private string GetFormatedPerPlatformNetworkFilename(string networkPath)
        {
            // The suffixes are checked in this order and only the first one found is replaced,
            // though Replace swaps every occurrence of it; for example, "a_LE32.bin" becomes "a_"
            // plus GetFormatedNetworkFilename() plus ".bin". A path with none of the suffixes is
            // returned unchanged.
            string[] networkPathSuffix = {"LE32", "BE32", "LE64"};

            for (int i = 0; i < networkPathSuffix.Length; i++)
            {
                if (networkPath.IndexOf(networkPathSuffix[i]) >= 0)
                {
                    return networkPath.Replace(networkPathSuffix[i], GetFormatedNetworkFilename());
                }
            }

            return networkPath;
        }

        /// <summary>
        /// MonoPInvokeCallback marks these static methods as targets that native code can call back
        /// into; the two profiling handlers do nothing.
        /// </summary>
        [MonoPInvokeCallback(typeof(BeginProfilingFunc))]
        static void OnBeginProfilingFunc(string ScopeName)
        {}

        [MonoPInvokeCallback(typeof(EndProfilingFunc))]
        static void OnEndProfilingFunc()
        {}

        [MonoPInvokeCallback(typeof(LogWarningFunc))]
        static void OnLogWarningFunc(string warningMsg)
        {
            // Native warnings are passed to the engine log unchanged.
            Ixtarex.Log.Warning(warningMsg);
        }
    }
}
