/*
 * Wraps one native animation-network character instance as an engine component. The constructor
 * creates the native object through the global MorphemeSystemComponent. OnCreate then loads the
 * network and maps each native bone to a child GameObject by name, and OnStart registers the
 * component with the system unless ManuallyRegisterMorpheme is set. Staged update methods forward
 * World.DeltaTime to matching native stages, PostUpdate copies the controller pose and bulk-read
 * bone poses onto GameObjects, and OnPostUpdate turns native event and broadcast-message lists
 * into .NET events. Bone and active-node buffers are allocated once and reused every frame through
 * pointer wrappers, and OnDestroy disposes these wrappers before terminating the native instance.
 */
using Ixtarex.Templates;
using Ixtarex.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Owns a native handle (self) and implements INativeReference so other code, and the
    /// properties here, can pass that handle to native imports. The finalizer and both Dispose
    /// entry points share Dispose2, so the native object is destructed at most once, whichever path
    /// runs first.
    /// </summary>
    [Scriptable]
    [Component("Animation/Morpheme", false)]
    public class MorphemeComponent : Component, IDisposable, INativeReference
    {
        /// <summary>
        /// Shared by every instance. OnCreate throws when it is false, so clearing it makes later
        /// component creation fail after the network has already been loaded. The single-thread
        /// branch in OnPostUpdate runs only for instances that were created while the flag was
        /// true.
        /// </summary>
        public static bool MorphemeUseMultithreading = true;
        /// <summary>
        /// A half turn about Vector3.Up that converts rotations between the engine and native
        /// frames. Load multiplies the object rotation by its inverse before sending it, and
        /// PostUpdate post-multiplies the controller rotation by it on the way back. For an
        /// identity object rotation the round trip is identity·inverse(H)·H = identity.
        /// </summary>
        private static Quaternion MorphemeToPhantom = Quaternion.FromAngleAxis(Angle.Pi, Vector3.Up);

        /// <summary>
        /// Network definition the global system returns for MorphemeNetworkPath. Only Load assigns
        /// it, so it stays null when the path is null or empty, because Load returns before
        /// reaching the assignment.
        /// </summary>
        [Browsable(false)]
        [TemplateIgnore(true)]
        public CharacterDef CharacterDef { get; private set; }

        #region Serialization
        /// <summary>
        /// Path handed to the global system in Load. A null or empty value makes Load skip all
        /// native character setup and leaves the bone arrays null, so SetBoneTransforms does
        /// nothing. When native creation fails, Load throws FileNotFoundException with this path.
        /// </summary>
        [FileName("Morpheme Network", "*.nmb")]
        public string MorphemeNetworkPath { get; set; }
        /// <summary>
        /// Rig name passed to native character creation in Load, and reused by GetAnimationSpeed as
        /// the rig for prediction.
        /// </summary>
        public string MorphemeRigName { get; set; }

        /// <summary>
        /// When true, OnStart skips RegisterMorpheme. OnStop unregisters regardless of this flag.
        /// </summary>
        public bool ManuallyRegisterMorpheme { get; set; }
        /// <summary>
        /// Gates OnPostUpdate: while it is false, neither the native event list nor the broadcast
        /// messages are drained, and the end event is not raised. This class reads it but never
        /// assigns it.
        /// </summary>
        [TemplateIgnore(true)]
        [Browsable(false)]
        public bool IsRegistered { get; set; }
        /// <summary>
        /// Receives the controller world position and rotation in PostUpdate. OnCreate defaults it
        /// to the owning GameObject. Setting it to null stops that copy, and it also prevents the
        /// ragdoll-exit check in SetBoneTransforms from firing.
        /// </summary>
        public GameObject GameObjectToApplyControllerTransform { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Track names of the non-discrete events seen in the latest UpdateEvents pass. Being a
        /// HashSet, a track reported several times in one pass appears once.
        /// </summary>
        private HashSet<string> activeDurationEvents = new HashSet<string>();
        /// <summary>
        /// Exposes the live set itself rather than a copy, so its contents change at the next
        /// OnPostUpdate.
        /// </summary>
        public IEnumerable<string> ActiveDurationEvents => activeDurationEvents;

        /// <summary>
        /// Raised once per discrete event in UpdateEvents, with names resolved through the id
        /// caches. EventName is null for name id 0.
        /// </summary>
        [Scriptable]
        public event EventHandler<MorphemeEventArgs> OnDiscreteEvent;
        /// <summary>
        /// Raised once per broadcast message id, in the order the ids sit in the buffer native code
        /// fills.
        /// </summary>
        public event EventHandler<MorphemeMessageBroadcastedEventArgs> MessageBroadcastedEvent;

        /// <summary>
        /// MorphemeUpdateBeginEvent fires in OnUpdatePreThreaded before any native stage.
        /// SetBoneTransformsFinished fires on every SetBoneTransforms pass that passes its outer
        /// check, even when copying was skipped. The end event fires last in OnPostUpdate, and the
        /// ragdoll event replaces bone copying on the first pass after ragdoll ends.
        /// </summary>
        public event EventHandler MorphemeUpdateBeginEvent;
        public event EventHandler MorphemeSetBoneTransformsFinishedEvent;
        public event EventHandler MorphemeUpdateEndEvent;
        public event EventHandler MorphemeRagdollIssueEvent;
		
		/// <summary>
		/// Decides whether CloseHandle destructs the native object. InitSelf overwrites it, and
		/// ConstructNative passes true.
		/// </summary>
		private bool autoDestroy = true;
        #endregion

        #region Core API

        /// <summary>
        /// Runs before OnCreate: makes sure the global system is initialized, then creates the
        /// native instance from the system's own handle. Because it calls the virtual
        /// ConstructNative, a derived override runs before the derived constructor body.
        /// </summary>
        public MorphemeComponent()
        {
            var morphemeSystem = World.GetGlobalComponent<MorphemeSystemComponent>();
            morphemeSystem.EnsureInitialization();
            this.ConstructNative(((INativeReference)morphemeSystem).Self);
        }

        /// <summary>
        /// The node buffer wrapper is created before anything can call UpdateActiveNodes. The
        /// controller target defaults to the owner, the native active flag is synced from Active,
        /// and only then does Load build the bone mappings.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();
            activeNodePinnedPointer = new PinnedPointer(activeNodesArray);

            // Use base game object by default
            GameObjectToApplyControllerTransform = GameObject;

            // Mirrors the inherited Active flag into the native instance before the character is
            // created.
            SetActive(Active);
            Load();

            // Checked after Load, so when this throws, the native character and bone mappings
            // already exist.
            if (MorphemeUseMultithreading == false)
            {
                throw new InvalidOperationException("Single thread Morpheme is not supported in the current build. If you want to enable it, remove the comments around the OnPhysicsUpdate function. It was removed as an optimization to avoid useless execution of the method.");
            }
        }

        /// <summary>
        /// Disposes and nulls the node wrapper and the three bone wrappers. Later bulk bone reads
        /// then skip the native fill and return their last values, and UpdateActiveNodes does
        /// nothing. Terminate goes through GetLiveSelf, so destroying the component after Dispose
        /// throws ObjectDisposedException.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            activeNodePinnedPointer?.Dispose();
            activeNodePinnedPointer = null;

            bonesPositionPinnedPointer?.Dispose();
            bonesPositionPinnedPointer = null;

            bonesRotationsPinnedPointer?.Dispose();
            bonesRotationsPinnedPointer = null;

            bonesScalesPinnedPointer?.Dispose();
            bonesScalesPinnedPointer = null;


            Terminate();
        }

        public override void OnStart()
        {
            base.OnStart();

            // Automatic registration is the default; with ManuallyRegisterMorpheme set, no thread
            // index is assigned until RegisterMorpheme is called.
            if (!this.ManuallyRegisterMorpheme)
            {
                RegisterMorpheme();
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            // Runs whether registration was automatic, manual or never done; how an unregistered
            // component is handled is up to MorphemeSystemComponent.
            UnregisterMorpheme();
        }

        /// <summary>
        /// Each staged method passes World.DeltaTime in seconds to its native stage, and the caller
        /// decides the threads and order. This first stage raises MorphemeUpdateBeginEvent and,
        /// after the native pre-controller step, refreshes the active-node set that IsNodeActive
        /// and IsTagActive read.
        /// </summary>
        public void OnUpdatePreThreaded()
        {
            MorphemeUpdateBeginEvent?.Invoke(this, EventArgs.Empty);
            UpdateNetworkPreCharacterControllerThreaded(World.DeltaTime.Seconds);
            UpdateActiveNodes();
        }

        public void OnUpdateThreadedNotSafe()
        {
            UpdateNetworkCharacterControllerNotSafe(World.DeltaTime.Seconds);
        }

        public void OnUpdatePostThreaded()
        {
            UpdateNetworkPostCharacterControllerThreaded(World.DeltaTime.Seconds);
        }

        public void OnUpdatePostThreadedNotSafe()
        {
            UpdateNetworkFinishNotSafe(World.DeltaTime.Seconds);
        }

        // Called after the thread update
        public void OnPostUpdateThread()
        {
            // Applies native results to the scene. OnPostUpdate calls PostUpdate itself only when
            // MorphemeUseMultithreading is false.
            PostUpdate();
        }

        #region Update fonctions
        /// <summary>
        /// Drains native events and broadcast messages into .NET events, then raises
        /// MorphemeUpdateEndEvent. The whole method is skipped while IsRegistered is false.
        /// </summary>
        public override void OnPostUpdate()
        {
            base.OnPostUpdate();
            if (!IsRegistered)
            {
                return;
            }

            if (MorphemeUseMultithreading == false)
            {
                PostUpdate();
            }

            // Events are drained before messages, so OnDiscreteEvent handlers run before
            // MessageBroadcastedEvent handlers in the same frame.
            UpdateEvents();
            UpdateBroadcastedMessages();
            MorphemeUpdateEndEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Finishes the native frame, then copies the controller pose, then the bone pose. With the
        /// default target, the owner is therefore moved before its bone children get their local
        /// transforms.
        /// </summary>
        public void PostUpdate()
        {
            PostUpdateNetwork();

            // Update game object position
            if (GameObjectToApplyControllerTransform != null)
            {
                GameObjectToApplyControllerTransform.WorldPosition = WorldPhysicControllerPos;
                // For a native controller rotation R, the target ends up at R·H, where H is the
                // half turn.
                GameObjectToApplyControllerTransform.WorldRotation = WorldPhysicControllerQuat * MorphemeToPhantom;
            }

            SetBoneTransforms();
        }

        /// <summary>
        /// Copies the native local pose onto the mapped bone objects. It runs only when native bone
        /// updates are enabled and Load produced a bone array. If the previous call saw ragdoll,
        /// this one does not, and a controller target is set, it raises MorphemeRagdollIssueEvent
        /// instead of writing bones for this frame. wasInRagdoll is refreshed afterwards in either
        /// case.
        /// </summary>
        private void SetBoneTransforms()
        {
            if (UpdateBoneTransforms && bones != null)
            {
                // Check if we are leaving ragdoll. In such case, we cannot send our bone position to Ixtarex.Engine
                if (wasInRagdoll && !IsInRagdoll() && GameObjectToApplyControllerTransform != null)
                {
                    MorphemeRagdollIssueEvent?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    try
                    {
                        // Begin and EndTransformUpdate bracket all bone writes, and the finally
                        // makes EndTransformUpdate run even when a native read or a setter throws.
                        GameObject.BeginTransformUpdate();

                        // Each bulk read fills a shared array in place and returns that same
                        // array. The values stay valid only until the next read, and all three are
                        // indexed by native bone index.
                        var bonesPos = GetLocalBonesPos(bones.Length);
                        var bonesScales = GetLocalBonesScale(bones.Length);
                        var bonesQuat = GetLocalBonesQuat(bones.Length);

                        GameObject root = null;

                        // Bones with no matching child are null and skipped. A bone whose override
                        // status exists and reports ShouldOverride false keeps its current
                        // transform.
                        for (int i = 0; i < bones.Length; i++)
                        {
                            if (bones[i] != null)
                                if (boneOverridesStatus[i] == null || boneOverridesStatus[i].ShouldOverride)
                                {
                                    // The root is the first bone actually written, which is the
                                    // lowest index passing both checks. For example, if bone 0 has
                                    // no GameObject and bone 1 is overridden, root is bone 1.
                                    if (root == null)
                                    {
                                        root = bones[i];
                                    }

                                    bones[i].LocalPosition = bonesPos[i];
                                    bones[i].LocalScale = bonesScales[i];
                                    bones[i].LocalRotation = bonesQuat[i];
                                }
                        }

                        if (root != null)
                        {
                            // Only the root gets the half turn, applied after the native rotation
                            // was written, so a native root rotation Q becomes Q·H.
                            root.LocalRotation = root.LocalRotation * MorphemeToPhantom;
                        }
                    }
                    finally
                    {
                        GameObject.EndTransformUpdate();
                    }
                }

                // Sampled after the copy so the next call can spot a ragdoll-to-animation
                // transition.
                wasInRagdoll = IsInRagdoll();

                MorphemeSetBoneTransformsFinishedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reads this frame's native event list. Each track id becomes a name through
        /// eventTrackById, which asks native code only on a miss, so each distinct id costs one
        /// native lookup for the component's lifetime. Discrete entries raise OnDiscreteEvent, and
        /// all others record their track name in activeDurationEvents.
        /// </summary>
        private void UpdateEvents()
        {
            // Cleared even when the count is zero, so a duration event missing this frame drops
            // out of ActiveDurationEvents.
            activeDurationEvents.Clear();
            // Returns the entry count; the index-based getters below read entries 0 to count-1 of
            // this list.
            int numEvents = FillEventList();
            if (numEvents > 0)
            {
                for (int i = 0; i < numEvents; i++)
                {
                    var trackId = GetEventTrackId(i);
                    if (!eventTrackById.TryGetValue(trackId, out var trackName))
                    {
                        trackName = GetEventTrackName(trackId);
                        eventTrackById.Add(trackId, trackName);
                    }

                    if (IsEventDiscrete(i))
                    {
                        int eventNameId = GetEventNameId(i);
                        // Name ids are cached like track ids. Id 0 goes through GetEventName,
                        // which returns null without a native call, and that null is cached like
                        // any other name.
                        if (!eventNamesById.TryGetValue(eventNameId, out var eventName))
                        {
                            eventName = GetEventName(eventNameId);
                            eventNamesById.Add(eventNameId, eventName);
                        }
                        OnDiscreteEvent?.Invoke(this, new MorphemeEventArgs { TrackName = trackName, EventName = eventName});
                    }
                    else
                        activeDurationEvents.Add(trackName);
                }

                // The native list is cleared only when entries were read; a zero count skips this
                // call.
                ClearEventList();
            }
        }

        /// <summary>
        /// Copies this frame's broadcast ids into a fresh array sized by the native count, then
        /// raises one event per id. With a count of 0 the array is empty, the native fill still
        /// runs with size 0, and no event is raised.
        /// </summary>
        private void UpdateBroadcastedMessages()
        {
            int size = GetBroadcastedMessageCount();
            int[] values = new int[size];

            // Handlers run inside the using block, while the wrapper over the id array is still
            // alive.
            using (var pin = new PinnedPointer(values))
            {
                GetBroadcastedMessageIDs(pin, values.Length);
                for (int i = 0; i < size; i++)
                {
                    MessageBroadcastedEvent?.Invoke(this, new MorphemeMessageBroadcastedEventArgs() { MessageID = values[i] });
                }
            }
        }
        #endregion

        #region Active state
        /// <summary>
        /// Calls ThreadInit on both the animation and physics systems before touching native state,
        /// as Load does. The new state reaches native code only after the base class has handled
        /// activation.
        /// </summary>
        public override void OnActivate()
        {
            MorphemeSystemComponent.ThreadInit();
            PhysicsComponent.ThreadInit();

            base.OnActivate();
            SetActive(true);
        }

        public override void OnDeactivate()
        {
            // Same ThreadInit order as OnActivate, with the native flag cleared after the base
            // deactivation.
            MorphemeSystemComponent.ThreadInit();
            PhysicsComponent.ThreadInit();


            base.OnDeactivate();
            SetActive(false);
        }
        #endregion
        #endregion // Core API

        #region Initial loading
        /// <summary>
        /// Creates the native character and maps native bones to scene objects. A null or empty
        /// path skips everything, leaving CharacterDef, the bone arrays and their wrappers null. A
        /// false result from native creation becomes FileNotFoundException carrying the path.
        /// </summary>
        protected void Load()
        {
            if (String.IsNullOrEmpty(MorphemeNetworkPath))
            {
                return;
            }

            MorphemeSystemComponent.ThreadInit();
            PhysicsComponent.ThreadInit();

            Vector3 Pos = GameObject.WorldPosition;
            // Morpheme rig is rotated by 180 degrees on Z axis, because Morpheme use a different character frame than Ixtarex.Engine
            Quaternion Quat = GameObject.WorldRotation * MorphemeToPhantom.Inverse();

            // The definition comes from the global system keyed by path, so components sharing a
            // path get whatever instance the system returns for it.
            this.CharacterDef = World.GetGlobalComponent<MorphemeSystemComponent>().GetCharacterNetwork(MorphemeNetworkPath);

            // Position and rotation are sent as separate floats. Only the X component of
            // AppliedScale is passed, as a single scale value.
            if (CreateMorphemeCharacter_private(((INativeReference)CharacterDef).Self, MorphemeRigName, Pos.X, Pos.Y, Pos.Z, Quat.X, Quat.Y, Quat.Z, Quat.W, GameObject.AppliedScale.X) == false)
            {
                throw new FileNotFoundException(MorphemeNetworkPath);
            }

            // All five arrays share the native bone count, so index i means the same bone
            // everywhere, including in the bulk reads during SetBoneTransforms.
            int boneCount = BoneCount;
            bones = new GameObject[boneCount];
            boneOverridesStatus = new IBoneOverrideStatus[boneCount];

            bonesPositions = new Vector3[boneCount];
            bonesRotations = new Quaternion[boneCount];
            bonesScales = new Vector3[boneCount];

            for (int i = 0; i < BoneCount; ++i)
            {
                string boneName = GetBoneName(i);
                // Bones are matched by name. A native bone without a child of that name leaves
                // both bones[i] and boneOverridesStatus[i] null.
                var goBone = GameObject.GetChildByName(boneName, true);
                if (goBone != null)
                {
                    bones[i] = goBone;
                    // Takes the first IBoneOverrideStatus found on the bone or its ancestors, in
                    // the order ParentsAndSelf yields them. When none is found, the entry is null,
                    // and SetBoneTransforms treats null as "override".
                    boneOverridesStatus[i] = goBone.ParentsAndSelf.SelectMany(x => x.Components.OfType<IBoneOverrideStatus>()).FirstOrDefault();
                }
            }

            // The wrappers are created over the final arrays. SetBoneTransforms passes their
            // addresses to the bulk native reads, with bones.Length as the count.
            bonesPositionPinnedPointer = new PinnedPointer(bonesPositions);
            bonesRotationsPinnedPointer = new PinnedPointer(bonesRotations);
            bonesScalesPinnedPointer = new PinnedPointer(bonesScales);
        }
        #endregion Initial loading


        #region Morpheme component to morpheme
        /// <summary>
        /// These properties hold no managed copy; every get and set is a native call on the current
        /// handle.
        /// </summary>
        [TemplateIgnore(true)]
        public bool ControllerGravityEnabled
        {
            get => MorphemeComponent_GetControllerGravityEnabled(((INativeReference)this).Self);
            set => MorphemeComponent_SetControllerGravityEnabled(((INativeReference)this).Self, value);
        }

        /// <summary>
        /// Read on each SetBoneTransforms call; false stops bone copying and the finished event.
        /// </summary>
        [TemplateIgnore(true)]
        public bool UpdateBoneTransforms
        {
            get => MorphemeComponent_GetUpdateBoneTransforms(((INativeReference)this).Self);
            set => MorphemeComponent_SetUpdateBoneTransforms(((INativeReference)this).Self, value);
        }

        [TemplateIgnore(true)]
        public bool UpdateTrajectory
        {
            get => MorphemeComponent_GetUpdateTrajectory(((INativeReference)this).Self);
            set => MorphemeComponent_SetUpdateTrajectory(((INativeReference)this).Self, value);
        }

        public bool IsNetworkSerializationEnabled => MorphemeComponent_GetIsNetworkSerializationEnabled(((INativeReference)this).Self);

        /// <summary>
        /// Queried natively on each access; Load reads it once for sizing and again on every loop
        /// iteration.
        /// </summary>
        public int BoneCount => MorphemeComponent_GetBoneCount(((INativeReference)this).Self);

        #endregion

        #region Nodes

        /// <summary>
        /// Lazily filled by IsTagActive. A tag with no nodes maps to null, so its native lookup is
        /// never repeated.
        /// </summary>
        private Dictionary<string, int[]> nodeIDsForTag = new Dictionary<string, int[]>();
        /// <summary>
        /// Id-to-name caches for UpdateEvents. They are never cleared, so they grow with the number
        /// of distinct ids seen.
        /// </summary>
        private Dictionary<int, string> eventTrackById = new Dictionary<int, string>();
        private Dictionary<int, string> eventNamesById = new Dictionary<int, string>();

        /// <summary>
        /// Has native code write active node ids into the fixed buffer, then rebuilds
        /// activeNodesSet from the returned count. It does nothing once OnDestroy has disposed the
        /// wrapper.
        /// </summary>
        private void UpdateActiveNodes()
        {
            if (activeNodePinnedPointer != null)
            {
                numberOfActiveNodes = GetActiveNodes_private(activeNodePinnedPointer, activeNodesArray.Length);
                // When the reported count is larger than the buffer, it is asserted and then
                // clamped. For example, a reported 60 becomes 48, and only the 48 buffered ids go
                // into the set.
                if (numberOfActiveNodes > activeNodesArray.Length)
                {
                    Log.Assert(false, $"There are too many nodes actives ({numberOfActiveNodes}) to contain in the cached list for {GameObject.Name}. Contact a programmer");
                    numberOfActiveNodes = activeNodesArray.Length;
                }

                activeNodesSet.Clear();

                for (int i = 0; i < numberOfActiveNodes; ++i)
                {
                    activeNodesSet.Add(activeNodesArray[i]);
                }
            }
        }

        /// <summary>
        /// Capacity is fixed at 48 ids. OnCreate wraps this exact array, and UpdateActiveNodes
        /// passes its Length as the maximum.
        /// </summary>
        private ushort[] activeNodesArray = new ushort[48];
        private PinnedPointer activeNodePinnedPointer;
        private int numberOfActiveNodes;
        private HashSet<ushort> activeNodesSet = new HashSet<ushort>();

        /// <summary>
        /// Checks the set built by the last UpdateActiveNodes, so results change only at the next
        /// pre-threaded stage. The id is cast to ushort, so values outside 0 to 65535 wrap; 65537
        /// is looked up as 1.
        /// </summary>
        public bool IsNodeActive(int nodeID)
        {
            return activeNodesSet.Contains((ushort)nodeID);
        }

        /// <summary>
        /// Resolves a tag to node ids once and caches them, then returns true as soon as any of
        /// those nodes is in the current active set.
        /// </summary>
        public bool IsTagActive(string tagName)
        {
            if (!nodeIDsForTag.ContainsKey(tagName))
            {
                // The first call passes IntPtr.Zero to get only the count, and a second call with
                // a sized buffer fetches the ids. A count of 0 or less caches null, which keeps
                // the tag inactive for this component.
                int numberOfNodes = GetNodeIDsFromTagName_private(tagName, IntPtr.Zero);
                if (numberOfNodes > 0)
                {
                    int[] nodeIDs = new int[numberOfNodes];
                    using (PinnedPointer pin = new PinnedPointer(nodeIDs))
                    {
                        GetNodeIDsFromTagName_private(tagName, pin);
                    }
                    nodeIDsForTag[tagName] = nodeIDs;
                }
                else
                    nodeIDsForTag[tagName] = null;
            }

            var nodeIDs_ = nodeIDsForTag[tagName];
            if (nodeIDs_ != null)
            {
                for (int i = 0; i < nodeIDs_.Length; i++)
                {
                    if (IsNodeActive(nodeIDs_[i]))
                        return true;
                }
            }

            return false;
        }
        #endregion // Nodes

        /// <summary>
        /// Runs a two-slot prediction on CharacterDef for the node, model and this rig, with slot 0
        /// seeded to 1.0 and slot 1 to 0, and returns slot 0 afterwards. It needs Load to have
        /// assigned CharacterDef.
        /// </summary>
        public float GetAnimationSpeed(int nodeId, string modelName)
        {
            var predictionData = new CharacterDef.PredictionData(2);
            predictionData.SetFloat(0, 1.0f);
            predictionData.SetFloat(1, 0);

            this.CharacterDef.Predict(nodeId, modelName, MorphemeRigName, predictionData);

            return predictionData.GetFloat(0);
        }

        /// <summary>
        /// Id 0 returns null without a native call. Any other id is resolved natively on every
        /// call, which is why UpdateEvents caches the results.
        /// </summary>
        public string GetEventName(int id)
        {
            if (id == 0)
                return null;

            return GetEventName_private(id);
        }

        #region Morpheme Registration
        /// <summary>
        /// The system returns a nullable thread index. Only a non-null result is stored and pushed
        /// to native code, so a failed registration leaves morphemeThreadIdx at its previous value,
        /// which is 0 at first.
        /// </summary>
        public void RegisterMorpheme()
        {
            var index = World.GetGlobalComponent<MorphemeSystemComponent>().RegisterMorpheme(this);

            if (index != null)
            {
                this.morphemeThreadIdx = index.Value;
                SetMorphemeThreadId(this.morphemeThreadIdx);
            }
        }

        public void UnregisterMorpheme()
        {
            World.GetGlobalComponent<MorphemeSystemComponent>().UnregisterMorpheme(this);
        }
        #endregion

        /// <summary>
        /// Thread slot set at registration and mirrored into native code by SetMorphemeThreadId.
        /// Writing the field directly does not reach native code.
        /// </summary>
        public int morphemeThreadIdx = 0;

        #region Bones position
        /// <summary>
        /// The getter lets native code write straight into a stack Vector3 through its address. The
        /// setter passes the address of its value parameter, so native code has to copy the data
        /// before returning.
        /// </summary>
        public unsafe Vector3 WorldPhysicControllerPos
        {
            get
            {
                Vector3 v = new Vector3();
                GetWorldPhysicControllerPos_private((IntPtr)(&v));
                return v;
            }
            set => SetWorldPhysicControllerPos_private((IntPtr)(&value));
        }

        /// <summary>
        /// Same address-passing pattern as the position property, with a Quaternion; PostUpdate
        /// reads it each frame.
        /// </summary>
        public unsafe Quaternion WorldPhysicControllerQuat
        {
            get
            {
                Quaternion q = new Quaternion();
                GetWorldPhysicControllerQuat_private((IntPtr)(&q));
                return q;
            }
            set => SetWorldPhysicControllerQuat_private((IntPtr)(&value));
        }

        /// <summary>
        /// Same pattern for the visual transform; nothing in this class reads or writes it.
        /// </summary>
        public unsafe Vector3 WorldVisualPos
        {
            get
            {
                Vector3 v = new Vector3();
                GetWorldVisualPos_private((IntPtr)(&v));
                return v;
            }
            set => SetWorldVisualPos_private((IntPtr)(&value));
        }

        public unsafe Quaternion WorldVisualQuat
        {
            get
            {
                Quaternion q = new Quaternion();
                GetWorldVisualQuat_private((IntPtr)(&q));
                return q;
            }
            set => SetWorldVisualQuat_private((IntPtr)(&value));
        }

        /// <summary>
        /// Single-bone reads through a stack local. SetBoneTransforms uses the bulk array versions
        /// instead.
        /// </summary>
        private unsafe Vector3 GetLocalBonePos(int idx)
        {
            Vector3 v = new Vector3();
            GetLocalBonePos_private(idx, (IntPtr)(&v));
            return v;
        }

        private unsafe Vector3 GetLocalBoneScale(int idx)
        {
            Vector3 s = new Vector3();
            GetLocalBoneScale_private(idx, (IntPtr)(&s));
            return s;
        }

        private unsafe Quaternion GetLocalBoneQuat(int idx)
        {
            Quaternion q = new Quaternion();
            GetLocalBoneQuat_private(idx, (IntPtr)(&q));
            return q;
        }

        /// <summary>
        /// Reusable output buffer: GetLocalBonesPos fills it in place and returns the same array.
        /// Once the wrapper is disposed, it returns the array unchanged.
        /// </summary>
        private PinnedPointer bonesPositionPinnedPointer;
        private Vector3[] bonesPositions;
        Vector3[] GetLocalBonesPos(int bonesCount)
        {
            if (bonesPositionPinnedPointer != null)
                GetLocalBonesPos_private(bonesCount, bonesPositionPinnedPointer);

            return bonesPositions;
        }

        private PinnedPointer bonesScalesPinnedPointer;
        private Vector3[] bonesScales;
        Vector3[] GetLocalBonesScale(int bonesCount)
        {
            if (bonesScalesPinnedPointer != null)
                GetLocalBonesScale_private(bonesCount, bonesScalesPinnedPointer);

            return bonesScales;
        }

        private PinnedPointer bonesRotationsPinnedPointer;
        private Quaternion[] bonesRotations;
        Quaternion[] GetLocalBonesQuat(int bonesCount)
        {
            if (bonesRotationsPinnedPointer != null)
                GetLocalBonesQuat_private(bonesCount, bonesRotationsPinnedPointer);

            return bonesRotations;
        }

        /// <summary>
        /// Reads three components for a node id into a stack local. SetVector3 sends a value by
        /// passing the address of its own copy of v.
        /// </summary>
        public unsafe Vector3 GetVector3(int idx)
        {
            var res = new Vector3();
            GetVector3_private(idx, (IntPtr)(&res));
            return res;
        }

        public unsafe void SetVector3(int idx, Vector3 v)
        {
            SetVector3_private(idx, (IntPtr)(&v));
        }
        #endregion // Bones position

        #region Ixtarex.Engine bone position
        /// <summary>
        /// Scene object per native bone index, null where no child matched. The whole array is null
        /// when Load skipped setup.
        /// </summary>
        private GameObject[] bones;
        private IBoneOverrideStatus[] boneOverridesStatus;
        /// <summary>
        /// Ragdoll state from the previous SetBoneTransforms pass; starts false, so the first pass
        /// can never raise the ragdoll event.
        /// </summary>
        private bool wasInRagdoll;
        #endregion // GL bone position

        #region Native handle
        /// <summary>
        /// Native handle owned by this component. CloseHandle sets it to IntPtr.Zero, and
        /// GetLiveSelf treats that as disposed.
        /// </summary>
        [TemplateIgnore(true)]
        private IntPtr self;
        /// <summary>
        /// Set once Dispose2 has run, so a second Dispose or a later finalizer does nothing.
        /// </summary>
        private bool disposed;

        [TemplateIgnore(true)]
        IntPtr INativeReference.Self => self;

        /// <summary>
        /// Raised only on explicit Dispose and never from finalization, before the native handle is
        /// closed.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// Stores the handle and ownership flag. With autoDestroy false, the finalizer is
        /// suppressed and CloseHandle never destructs the handle.
        /// </summary>
        protected void InitSelf(IntPtr _self, bool autoDestroy = true)
        {
            self = _self;
            this.autoDestroy = autoDestroy;
            if (!autoDestroy)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Destructs only a non-zero, owned handle and then zeroes it, so repeated calls are
        /// harmless, and every later wrapper call fails in GetLiveSelf.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero && autoDestroy)
            {
                MorphemeComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Explicit dispose closes the handle and suppresses the finalizer. The public Dispose
        /// forwards here, so both paths share the same disposed guard.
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
        /// The disposing flag only decides whether Disposing is raised; the native handle is closed
        /// on both the explicit and the finalizer path.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Disposing?.Invoke();
                }
                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// Passes false, so Disposing is not raised during finalization.
        /// </summary>
        ~MorphemeComponent()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Virtual hook called from the constructor. This implementation makes the component the
        /// owner, with autoDestroy set to true.
        /// </summary>
        protected virtual void ConstructNative(IntPtr morphemeSystem)
        {
            InitSelf(MorphemeComponent_Construct(morphemeSystem), true);
        }

        /// <summary>
        /// Gate used by every wrapper below. It returns the live handle, or logs an error carrying
        /// an ObjectDisposedException and then throws a new one naming the native function, for
        /// example "Failed to call MorphemeComponent_SetActive. MorphemeComponent is disposed."
        /// </summary>
        private IntPtr GetLiveSelf(string nativeFunction)
        {
            IntPtr handle = ((INativeReference)this).Self;
            if (handle == IntPtr.Zero)
            {
                string message = $"Failed to call {nativeFunction}. MorphemeComponent is disposed.";
                Log.Error("MorphemeComponent", message, new ObjectDisposedException("MorphemeComponent", message));
                throw new ObjectDisposedException("MorphemeComponent", message);
            }
            return handle;
        }
        #endregion // Native handle

        #region Native calls
        /// <summary>
        /// Each wrapper resolves the handle under its import's own name, so a call after disposal
        /// reports exactly which native entry point was attempted.
        /// </summary>
        public void SetActive([MarshalAs(UnmanagedType.U1)] bool active)
        {
            MorphemeComponent_SetActive(GetLiveSelf("MorphemeComponent_SetActive"), active);
        }

        /// <summary>
        /// Called by OnDestroy. Like every wrapper here, it throws once the handle has been closed.
        /// </summary>
        public void Terminate()
        {
            MorphemeComponent_Terminate(GetLiveSelf("MorphemeComponent_Terminate"));
        }

        /// <summary>
        /// Returns the native success flag, which Load turns into FileNotFoundException when false.
        /// </summary>
        protected bool CreateMorphemeCharacter_private(IntPtr characterDef, string rigName, float px, float py, float pz, float qx, float qy, float qz, float qw, float scale)
        {
            return MorphemeComponent_CreateMorphemeCharacter_private(GetLiveSelf("MorphemeComponent_CreateMorphemeCharacter_private"), characterDef, rigName, px, py, pz, qx, qy, qz, qw, scale);
        }

        public void SetMorphemeThreadId(int idx)
        {
            MorphemeComponent_SetMorphemeThreadId(GetLiveSelf("MorphemeComponent_SetMorphemeThreadId"), idx);
        }

        public void UpdateNetworkPreCharacterControllerThreaded(float deltaTime)
        {
            MorphemeComponent_UpdateNetworkPreCharacterControllerThreaded(GetLiveSelf("MorphemeComponent_UpdateNetworkPreCharacterControllerThreaded"), deltaTime);
        }

        public void UpdateNetworkCharacterControllerNotSafe(float deltaTime)
        {
            MorphemeComponent_UpdateNetworkCharacterControllerNotSafe(GetLiveSelf("MorphemeComponent_UpdateNetworkCharacterControllerNotSafe"), deltaTime);
        }

        public void UpdateNetworkPostCharacterControllerThreaded(float deltaTime)
        {
            MorphemeComponent_UpdateNetworkPostCharacterControllerThreaded(GetLiveSelf("MorphemeComponent_UpdateNetworkPostCharacterControllerThreaded"), deltaTime);
        }

        public void UpdateNetworkFinishNotSafe(float deltaTime)
        {
            MorphemeComponent_UpdateNetworkFinishNotSafe(GetLiveSelf("MorphemeComponent_UpdateNetworkFinishNotSafe"), deltaTime);
        }

        /// <summary>
        /// Single native update entry; the staged methods above do not call it.
        /// </summary>
        public void UpdateNetwork(float deltaTime)
        {
            MorphemeComponent_UpdateNetwork(GetLiveSelf("MorphemeComponent_UpdateNetwork"), deltaTime);
        }

        public void PostUpdateNetwork()
        {
            MorphemeComponent_PostUpdateNetwork(GetLiveSelf("MorphemeComponent_PostUpdateNetwork"));
        }

        protected void GetLocalBonePos_private(int id, IntPtr pos)
        {
            MorphemeComponent_GetLocalBonePos_private(GetLiveSelf("MorphemeComponent_GetLocalBonePos_private"), id, pos);
        }

        protected void GetLocalBoneScale_private(int id, IntPtr scale)
        {
            MorphemeComponent_GetLocalBoneScale_private(GetLiveSelf("MorphemeComponent_GetLocalBoneScale_private"), id, scale);
        }

        protected void GetLocalBoneQuat_private(int id, IntPtr q)
        {
            MorphemeComponent_GetLocalBoneQuat_private(GetLiveSelf("MorphemeComponent_GetLocalBoneQuat_private"), id, q);
        }

        protected void GetLocalBonesPos_private(int bonesCount, IntPtr pos)
        {
            MorphemeComponent_GetLocalBonesPos_private(GetLiveSelf("MorphemeComponent_GetLocalBonesPos_private"), bonesCount, pos);
        }

        protected void GetLocalBonesScale_private(int bonesCount, IntPtr scale)
        {
            MorphemeComponent_GetLocalBonesScale_private(GetLiveSelf("MorphemeComponent_GetLocalBonesScale_private"), bonesCount, scale);
        }

        protected void GetLocalBonesQuat_private(int bonesCount, IntPtr q)
        {
            MorphemeComponent_GetLocalBonesQuat_private(GetLiveSelf("MorphemeComponent_GetLocalBonesQuat_private"), bonesCount, q);
        }

        protected void GetWorldPhysicControllerPos_private(IntPtr pos)
        {
            MorphemeComponent_GetWorldPhysicControllerPos_private(GetLiveSelf("MorphemeComponent_GetWorldPhysicControllerPos_private"), pos);
        }

        protected void GetWorldPhysicControllerQuat_private(IntPtr q)
        {
            MorphemeComponent_GetWorldPhysicControllerQuat_private(GetLiveSelf("MorphemeComponent_GetWorldPhysicControllerQuat_private"), q);
        }

        protected void SetWorldPhysicControllerQuat_private(IntPtr quat)
        {
            MorphemeComponent_SetWorldPhysicControllerQuat_private(GetLiveSelf("MorphemeComponent_SetWorldPhysicControllerQuat_private"), quat);
        }

        protected void SetWorldPhysicControllerPos_private(IntPtr pos)
        {
            MorphemeComponent_SetWorldPhysicControllerPos_private(GetLiveSelf("MorphemeComponent_SetWorldPhysicControllerPos_private"), pos);
        }

        protected void GetWorldVisualPos_private(IntPtr pos)
        {
            MorphemeComponent_GetWorldVisualPos_private(GetLiveSelf("MorphemeComponent_GetWorldVisualPos_private"), pos);
        }

        protected void SetWorldVisualPos_private(IntPtr pos)
        {
            MorphemeComponent_SetWorldVisualPos_private(GetLiveSelf("MorphemeComponent_SetWorldVisualPos_private"), pos);
        }

        protected void GetWorldVisualQuat_private(IntPtr q)
        {
            MorphemeComponent_GetWorldVisualQuat_private(GetLiveSelf("MorphemeComponent_GetWorldVisualQuat_private"), q);
        }

        protected void SetWorldVisualQuat_private(IntPtr quat)
        {
            MorphemeComponent_SetWorldVisualQuat_private(GetLiveSelf("MorphemeComponent_SetWorldVisualQuat_private"), quat);
        }

        protected void SetVector3_private(int nodeId, IntPtr Value)
        {
            MorphemeComponent_SetVector3_private(GetLiveSelf("MorphemeComponent_SetVector3_private"), nodeId, Value);
        }

        protected void GetVector3_private(int nodeId, IntPtr pos)
        {
            MorphemeComponent_GetVector3_private(GetLiveSelf("MorphemeComponent_GetVector3_private"), nodeId, pos);
        }

        /// <summary>
        /// PtrToStringAnsi copies the native characters into a new managed string and yields null
        /// for a zero pointer.
        /// </summary>
        public string GetBoneName(int id)
        {
            return Marshal.PtrToStringAnsi(MorphemeComponent_GetBoneName(GetLiveSelf("MorphemeComponent_GetBoneName"), id));
        }

        public void UpdateBonesTransforms(IntPtr worldTransforms)
        {
            MorphemeComponent_UpdateBonesTransforms(GetLiveSelf("MorphemeComponent_UpdateBonesTransforms"), worldTransforms);
        }

        public float GetAnimationDuration(int nodeId)
        {
            return MorphemeComponent_GetAnimationDuration(GetLiveSelf("MorphemeComponent_GetAnimationDuration"), nodeId);
        }

        public string GetAnimSetName(int animSetIndex)
        {
            return Marshal.PtrToStringAnsi(MorphemeComponent_GetAnimSetName(GetLiveSelf("MorphemeComponent_GetAnimSetName"), animSetIndex));
        }

        public bool IsInRagdoll()
        {
            return MorphemeComponent_IsInRagdoll(GetLiveSelf("MorphemeComponent_IsInRagdoll"));
        }

        /// <summary>
        /// The serialization and packet calls forward their arguments unchanged. Packet data
        /// crosses as raw IntPtr values with no managed copy or length check.
        /// </summary>
        public void InitNetworkSerialization()
        {
            MorphemeComponent_InitNetworkSerialization(GetLiveSelf("MorphemeComponent_InitNetworkSerialization"));
        }

        public void InitNetworkSerializationPacket()
        {
            MorphemeComponent_InitNetworkSerializationPacket(GetLiveSelf("MorphemeComponent_InitNetworkSerializationPacket"));
        }

        public void SetAllControlParamSerialization([MarshalAs(UnmanagedType.U1)] bool serialize)
        {
            MorphemeComponent_SetAllControlParamSerialization(GetLiveSelf("MorphemeComponent_SetAllControlParamSerialization"), serialize);
        }

        public void SetControlParamSerializationDesc(int nodeId, [MarshalAs(UnmanagedType.U1)] bool serialize, [MarshalAs(UnmanagedType.U1)] bool quantiseFloat, float quantiseFactor, float quantiseOffset, int bitsOfPrecision)
        {
            MorphemeComponent_SetControlParamSerializationDesc(GetLiveSelf("MorphemeComponent_SetControlParamSerializationDesc"), nodeId, serialize, quantiseFloat, quantiseFactor, quantiseOffset, bitsOfPrecision);
        }

        public void SetControlParamSerializationDescWithRange(int nodeId, [MarshalAs(UnmanagedType.U1)] bool serialize, [MarshalAs(UnmanagedType.U1)] bool quantiseFloat, float minValue, float maxValue, int bitsOfPrecision)
        {
            MorphemeComponent_SetControlParamSerializationDescWithRange(GetLiveSelf("MorphemeComponent_SetControlParamSerializationDescWithRange"), nodeId, serialize, quantiseFloat, minValue, maxValue, bitsOfPrecision);
        }

        public void SetSerializeMessageID(int messageId, [MarshalAs(UnmanagedType.U1)] bool serialize)
        {
            MorphemeComponent_SetSerializeMessageID(GetLiveSelf("MorphemeComponent_SetSerializeMessageID"), messageId, serialize);
        }

        public void SetNetworkSyncPacket(IntPtr data)
        {
            MorphemeComponent_SetNetworkSyncPacket(GetLiveSelf("MorphemeComponent_SetNetworkSyncPacket"), data);
        }

        public IntPtr CreateNetworkSyncPacket()
        {
            return MorphemeComponent_CreateNetworkSyncPacket(GetLiveSelf("MorphemeComponent_CreateNetworkSyncPacket"));
        }

        public int GetNetworkSyncPacketSize()
        {
            return MorphemeComponent_GetNetworkSyncPacketSize(GetLiveSelf("MorphemeComponent_GetNetworkSyncPacketSize"));
        }

        public void ClearAllNetworkSerializationMessage()
        {
            MorphemeComponent_ClearAllNetworkSerializationMessage(GetLiveSelf("MorphemeComponent_ClearAllNetworkSerializationMessage"));
        }

        public int GetNodeIDFromNodeName(string nodeName)
        {
            return MorphemeComponent_GetNodeIDFromNodeName(GetLiveSelf("MorphemeComponent_GetNodeIDFromNodeName"), nodeName);
        }

        public int GetNodeIDFromTagName(string tagName)
        {
            return MorphemeComponent_GetNodeIDFromTagName(GetLiveSelf("MorphemeComponent_GetNodeIDFromTagName"), tagName);
        }

        /// <summary>
        /// Returns the node count. IsTagActive calls it first with IntPtr.Zero to size its array,
        /// then with the array itself.
        /// </summary>
        protected int GetNodeIDsFromTagName_private(string tagName, IntPtr nodeIDArray)
        {
            return MorphemeComponent_GetNodeIDsFromTagName_private(GetLiveSelf("MorphemeComponent_GetNodeIDsFromTagName_private"), tagName, nodeIDArray);
        }

        public string GetNodeNameFromNodeID(int nodeID)
        {
            return Marshal.PtrToStringAnsi(MorphemeComponent_GetNodeNameFromNodeID(GetLiveSelf("MorphemeComponent_GetNodeNameFromNodeID"), nodeID));
        }

        /// <summary>
        /// maxLength is the buffer capacity. UpdateActiveNodes does not assume the returned count
        /// fits and clamps it.
        /// </summary>
        protected int GetActiveNodes_private(IntPtr nodeIds, int maxLength)
        {
            return MorphemeComponent_GetActiveNodes_private(GetLiveSelf("MorphemeComponent_GetActiveNodes_private"), nodeIds, maxLength);
        }

        public int GetMessageId(string msgName)
        {
            return MorphemeComponent_GetMessageId(GetLiveSelf("MorphemeComponent_GetMessageId"), msgName);
        }

        public bool SendMessage(int msgId)
        {
            return MorphemeComponent_SendMessage(GetLiveSelf("MorphemeComponent_SendMessage"), msgId);
        }

        /// <summary>
        /// scaleValues is a raw pointer supplied by the caller, with numberOfValues as its entry
        /// count.
        /// </summary>
        public bool SendScalingMessage(int msgId, IntPtr scaleValues, int numberOfValues)
        {
            return MorphemeComponent_SendScalingMessage(GetLiveSelf("MorphemeComponent_SendScalingMessage"), msgId, scaleValues, numberOfValues);
        }

        public void SetFloat(int nodeId, float Value)
        {
            MorphemeComponent_SetFloat(GetLiveSelf("MorphemeComponent_SetFloat"), nodeId, Value);
        }

        public void SetInt(int nodeId, int Value)
        {
            MorphemeComponent_SetInt(GetLiveSelf("MorphemeComponent_SetInt"), nodeId, Value);
        }

        public void SetUInt(int nodeId, uint Value)
        {
            MorphemeComponent_SetUInt(GetLiveSelf("MorphemeComponent_SetUInt"), nodeId, Value);
        }

        public void SetBool(int nodeId, [MarshalAs(UnmanagedType.U1)] bool Value)
        {
            MorphemeComponent_SetBool(GetLiveSelf("MorphemeComponent_SetBool"), nodeId, Value);
        }

        public float GetFloat(int nodeId)
        {
            return MorphemeComponent_GetFloat(GetLiveSelf("MorphemeComponent_GetFloat"), nodeId);
        }

        public int GetInt(int nodeId)
        {
            return MorphemeComponent_GetInt(GetLiveSelf("MorphemeComponent_GetInt"), nodeId);
        }

        public uint GetUInt(int nodeId)
        {
            return MorphemeComponent_GetUInt(GetLiveSelf("MorphemeComponent_GetUInt"), nodeId);
        }

        public bool GetBool(int nodeId)
        {
            return MorphemeComponent_GetBool(GetLiveSelf("MorphemeComponent_GetBool"), nodeId);
        }

        /// <summary>
        /// Builds the native list that the index-based getters read and returns its length.
        /// UpdateEvents calls ClearEventList after reading it.
        /// </summary>
        public int FillEventList()
        {
            return MorphemeComponent_FillEventList(GetLiveSelf("MorphemeComponent_FillEventList"));
        }

        public int GetEventTrackId(int index)
        {
            return MorphemeComponent_GetEventTrackId(GetLiveSelf("MorphemeComponent_GetEventTrackId"), index);
        }

        public int GetEventNameId(int index)
        {
            return MorphemeComponent_GetEventNameId(GetLiveSelf("MorphemeComponent_GetEventNameId"), index);
        }

        /// <summary>
        /// Per-entry value and blend weight are available here, but UpdateEvents does not read
        /// them.
        /// </summary>
        public float GetEventValue(int index)
        {
            return MorphemeComponent_GetEventValue(GetLiveSelf("MorphemeComponent_GetEventValue"), index);
        }

        public float GetEventBlendWeight(int index)
        {
            return MorphemeComponent_GetEventBlendWeight(GetLiveSelf("MorphemeComponent_GetEventBlendWeight"), index);
        }

        public bool IsEventDiscrete(int index)
        {
            return MorphemeComponent_IsEventDiscrete(GetLiveSelf("MorphemeComponent_IsEventDiscrete"), index);
        }

        public string GetEventTrackName(int id)
        {
            return Marshal.PtrToStringAnsi(MorphemeComponent_GetEventTrackName(GetLiveSelf("MorphemeComponent_GetEventTrackName"), id));
        }

        protected string GetEventName_private(int id)
        {
            return Marshal.PtrToStringAnsi(MorphemeComponent_GetEventName_private(GetLiveSelf("MorphemeComponent_GetEventName_private"), id));
        }

        public void ClearEventList()
        {
            MorphemeComponent_ClearEventList(GetLiveSelf("MorphemeComponent_ClearEventList"));
        }

        /// <summary>
        /// Count used by UpdateBroadcastedMessages to size the array that GetBroadcastedMessageIDs
        /// fills.
        /// </summary>
        public int GetBroadcastedMessageCount()
        {
            return MorphemeComponent_GetBroadcastedMessageCount(GetLiveSelf("MorphemeComponent_GetBroadcastedMessageCount"));
        }

        public void GetBroadcastedMessageIDs(IntPtr messageIds, int size)
        {
            MorphemeComponent_GetBroadcastedMessageIDs(GetLiveSelf("MorphemeComponent_GetBroadcastedMessageIDs"), messageIds, size);
        }
        #endregion // Native calls

        #region Native imports
        /// <summary>
        /// All imports bind to the library named by NativeMorpheme.DllName.
        /// </summary>
        private const string NativeLibrary = NativeMorpheme.DllName;

        /// <summary>
        /// Every import uses cdecl. Bool parameters and returns are marshalled as one byte (U1)
        /// instead of the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_Destruct(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MorphemeComponent_Construct(IntPtr morphemeSystem);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetActive(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool active);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_Terminate(IntPtr self);
        /// <summary>
        /// String parameters here and below use DllImport's default CharSet, so they are marshalled
        /// as ANSI.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_CreateMorphemeCharacter_private(IntPtr self, IntPtr characterDef, string rigName, float px, float py, float pz, float qx, float qy, float qz, float qw, float scale);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetMorphemeThreadId(IntPtr self, int idx);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_UpdateNetworkPreCharacterControllerThreaded(IntPtr self, float deltaTime);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_UpdateNetworkCharacterControllerNotSafe(IntPtr self, float deltaTime);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_UpdateNetworkPostCharacterControllerThreaded(IntPtr self, float deltaTime);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_UpdateNetworkFinishNotSafe(IntPtr self, float deltaTime);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_UpdateNetwork(IntPtr self, float deltaTime);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_PostUpdateNetwork(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetLocalBonePos_private(IntPtr self, int id, IntPtr pos);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetLocalBoneScale_private(IntPtr self, int id, IntPtr scale);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetLocalBoneQuat_private(IntPtr self, int id, IntPtr q);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetLocalBonesPos_private(IntPtr self, int bonesCount, IntPtr pos);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetLocalBonesScale_private(IntPtr self, int bonesCount, IntPtr scale);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetLocalBonesQuat_private(IntPtr self, int bonesCount, IntPtr q);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetWorldPhysicControllerPos_private(IntPtr self, IntPtr pos);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetWorldPhysicControllerQuat_private(IntPtr self, IntPtr q);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetWorldPhysicControllerQuat_private(IntPtr self, IntPtr quat);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetWorldPhysicControllerPos_private(IntPtr self, IntPtr pos);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetWorldVisualPos_private(IntPtr self, IntPtr pos);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetWorldVisualPos_private(IntPtr self, IntPtr pos);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetWorldVisualQuat_private(IntPtr self, IntPtr q);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetWorldVisualQuat_private(IntPtr self, IntPtr quat);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetVector3_private(IntPtr self, int nodeId, IntPtr Value);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetVector3_private(IntPtr self, int nodeId, IntPtr pos);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetBoneCount(IntPtr self);
        /// <summary>
        /// Name-returning imports give back raw char pointers, which the wrappers convert with
        /// PtrToStringAnsi; the managed side never frees them.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MorphemeComponent_GetBoneName(IntPtr self, int id);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_GetUpdateBoneTransforms(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetUpdateBoneTransforms(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool update);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_GetUpdateTrajectory(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetUpdateTrajectory(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool update);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_UpdateBonesTransforms(IntPtr self, IntPtr worldTransforms);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_GetControllerGravityEnabled(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetControllerGravityEnabled(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool enabled);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern float MorphemeComponent_GetAnimationDuration(IntPtr self, int nodeId);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MorphemeComponent_GetAnimSetName(IntPtr self, int animSetIndex);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_IsInRagdoll(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_InitNetworkSerialization(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_InitNetworkSerializationPacket(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetAllControlParamSerialization(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool serialize);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetControlParamSerializationDesc(IntPtr self, int nodeId, [MarshalAs(UnmanagedType.U1)] bool serialize, [MarshalAs(UnmanagedType.U1)] bool quantiseFloat, float quantiseFactor, float quantiseOffset, int bitsOfPrecision);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetControlParamSerializationDescWithRange(IntPtr self, int nodeId, [MarshalAs(UnmanagedType.U1)] bool serialize, [MarshalAs(UnmanagedType.U1)] bool quantiseFloat, float minValue, float maxValue, int bitsOfPrecision);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetSerializeMessageID(IntPtr self, int messageId, [MarshalAs(UnmanagedType.U1)] bool serialize);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetNetworkSyncPacket(IntPtr self, IntPtr data);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MorphemeComponent_CreateNetworkSyncPacket(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetNetworkSyncPacketSize(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_ClearAllNetworkSerializationMessage(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_GetIsNetworkSerializationEnabled(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetNodeIDFromNodeName(IntPtr self, string nodeName);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetNodeIDFromTagName(IntPtr self, string tagName);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetNodeIDsFromTagName_private(IntPtr self, string tagName, IntPtr nodeIDArray);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MorphemeComponent_GetNodeNameFromNodeID(IntPtr self, int nodeID);
        /// <summary>
        /// Writes active node ids into the caller's buffer and returns a count that may be compared
        /// against maxLength.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetActiveNodes_private(IntPtr self, IntPtr nodeIds, int maxLength);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetMessageId(IntPtr self, string msgName);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_SendMessage(IntPtr self, int msgId);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_SendScalingMessage(IntPtr self, int msgId, IntPtr scaleValues, int numberOfValues);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetFloat(IntPtr self, int nodeId, float Value);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetInt(IntPtr self, int nodeId, int Value);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetUInt(IntPtr self, int nodeId, uint Value);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_SetBool(IntPtr self, int nodeId, [MarshalAs(UnmanagedType.U1)] bool Value);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern float MorphemeComponent_GetFloat(IntPtr self, int nodeId);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetInt(IntPtr self, int nodeId);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint MorphemeComponent_GetUInt(IntPtr self, int nodeId);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_GetBool(IntPtr self, int nodeId);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_FillEventList(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetEventTrackId(IntPtr self, int index);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetEventNameId(IntPtr self, int index);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern float MorphemeComponent_GetEventValue(IntPtr self, int index);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern float MorphemeComponent_GetEventBlendWeight(IntPtr self, int index);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MorphemeComponent_IsEventDiscrete(IntPtr self, int index);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MorphemeComponent_GetEventTrackName(IntPtr self, int id);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MorphemeComponent_GetEventName_private(IntPtr self, int id);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_ClearEventList(IntPtr self);
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MorphemeComponent_GetBroadcastedMessageCount(IntPtr self);
        /// <summary>
        /// Fills the caller's int buffer; size is passed as the array length.
        /// </summary>
        [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MorphemeComponent_GetBroadcastedMessageIDs(IntPtr self, IntPtr messageIds, int size);
        #endregion // Native imports
    }
}
