/*
 * Exercises the Morpheme character component and the Morpheme system inside World.Step. Characters
 * come from base-class helpers, and most tests step the World once or more before checking
 * results. The tests cover placement and rotation conversion, rig and path errors, splitting
 * characters into thread buckets, and event order. They also check manual registration, writing
 * animated bones into the scene, ragdoll transitions, events, messages and scaling. Inactivity,
 * teardown, finalization, system lifecycle and thread count are tested too. Settings shared across
 * tests, such as MorphemeThreadCount and World.ThreadInit, are restored before each test returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Ixtarex.Util;
using Xunit;

namespace Ixtarex.Engine.Tests
{
    public class CharacterTests : WorldTest
    {
        /// <summary>
        /// A half turn about Up. The tests expect character rotation = controller rotation × this
        /// turn, and the reverse.
        /// </summary>
        static readonly Quaternion MorphemeTurn = Quaternion.FromAngleAxis(Angle.Pi, Vector3.Up);

        static void Near(Quaternion expected, Quaternion actual)
        {
            // q and -q are the same rotation.
            float dot = expected.X * actual.X + expected.Y * actual.Y + expected.Z * actual.Z + expected.W * actual.W;
            // For unit quaternions |dot| is 1 exactly when they match up to sign: q against -q
            // gives a dot of -1, whose absolute value is 1. The check is to four decimals.
            Assert.Equal(1, Math.Abs(dot), 4);
        }

        /// <summary>
        /// The asserts below show that false on a bone keeps Morpheme from writing it.
        /// </summary>
        class BoneOverride : Component, IBoneOverrideStatus
        {
            public bool ShouldOverride { get; set; }
        }

        [Fact]
        public void CharacterIsCreatedAtItsObjectAndBoundToItsBones()
        {
            var character = Character();
            // The transform is set before the component is added, so the first step binds the
            // character to this position and rotation.
            character.LocalPosition = new Vector3(1, 2, 3);
            character.LocalRotation = Quaternion.FromAngleAxis(Angle.FromRadians(1), Vector3.Up);

            var morpheme = AddMorpheme(character);
            World.Step(0.1f);

            Assert.Equal(new Vector3(1, 2, 3), morpheme.WorldPhysicControllerPos);
            Near(character.WorldRotation * MorphemeTurn.Inverse(), morpheme.WorldPhysicControllerQuat);
            Assert.Equal(3, morpheme.BoneCount);
            Assert.Equal(new Vector3(0, 0.5f, 0), World.Root.FindObject("Hero/Hips/Spine").LocalPosition);
        }

        [Fact]
        public void UnknownRigThrowsAndEmptyPathCreatesNothing()
        {
            // An unknown rig throws inside AddMorpheme itself, before any step.
            Assert.Throws<FileNotFoundException>(() => AddMorpheme(Character("A"), "Villain"));

            var empty = Character("B").AddComponent(new MorphemeComponent { MorphemeNetworkPath = "", MorphemeRigName = "Hero" });
            World.Step(0.1f);

            Assert.Equal(0, empty.BoneCount);
            Assert.Null(empty.CharacterDef);
            Assert.Equal(Vector3.Zero, World.Root.FindObject("B/Hips").LocalPosition);
        }

        [Fact]
        public void CharactersAreSpreadOverThreadBucketsAndUpdatedInOrder()
        {
            // Uses the default of two buckets, which the thread-count test restores.
            var morphemes = new[] { AddMorpheme(Character("A")), AddMorpheme(Character("B")), AddMorpheme(Character("C")) };
            var threads = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // The copy gives each handler its own index. The loop variable would already be 3
                // when the handlers run.
                int index = i;
                morphemes[i].MorphemeUpdateBeginEvent += (s, e) => threads[index] = Thread.CurrentThread.ManagedThreadId;
            }
            var order = new List<string>();
            morphemes[0].MorphemeUpdateBeginEvent += (s, e) => order.Add("Begin");
            morphemes[0].MorphemeSetBoneTransformsFinishedEvent += (s, e) => order.Add("Bones");
            morphemes[0].MorphemeUpdateEndEvent += (s, e) => order.Add("End");
            int physicsSteps = 0;
            // Counts how often the system's update starts, whether or not characters are
            // registered.
            System.StartMorphemeUpdateEvent += (s, e) => physicsSteps++;
            var initializedThreads = new List<int>();
            Action threadInit = () => initializedThreads.Add(Thread.CurrentThread.ManagedThreadId);
            // ThreadInit is static, so the handler is removed right after the step to keep it out
            // of other tests.
            World.ThreadInit += threadInit;

            World.Step(0.1f);
            World.ThreadInit -= threadInit;

            // A and C share bucket 0, and B gets bucket 1. Registering a character that is already
            // registered returns null.
            Assert.Equal(new[] { 0, 1, 0 }, morphemes.Select(m => m.morphemeThreadIdx));
            Assert.Null(System.RegisterMorpheme(morphemes[0]));
            // Bucket 0 runs on the thread that called Step.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, threads[0]);
            // Bucket 1 ran as a World task, which may be run inline by the waiting thread.
            Assert.Contains(threads[1], initializedThreads);
            Assert.DoesNotContain("never called ThreadInit", Log);
            Assert.Equal(new[] { "Begin", "Bones", "End" }, order);

            foreach (var morpheme in morphemes)
            {
                // After unregistering, the next step raises no character events, so order stays at
                // 3 while physicsSteps reaches 2.
                morpheme.UnregisterMorpheme();
            }
            World.Step(0.1f);

            Assert.Equal(3, order.Count);
            Assert.Equal(2, physicsSteps);
        }

        [Fact]
        public void ManuallyRegisteredCharacterWaitsForRegisterMorpheme()
        {
            // With manual registration, stepping alone does not register the character;
            // RegisterMorpheme does so before it returns.
            var morpheme = Character().AddComponent(new MorphemeComponent { MorphemeNetworkPath = WriteNetwork(), MorphemeRigName = "Hero", ManuallyRegisterMorpheme = true });
            World.Step(0.1f);
            Assert.False(morpheme.IsRegistered);

            morpheme.RegisterMorpheme();

            Assert.True(morpheme.IsRegistered);
        }

        [Fact]
        public void AnimationIsAppliedToTheScene()
        {
            var character = Character();
            character.FindObject("Hips").AddComponent(new BoneOverride { ShouldOverride = false });
            var morpheme = AddMorpheme(character);
            var turn = Quaternion.FromAngleAxis(Angle.FromRadians(0.5f), new Vector3(1, 0, 0));
            // Values set before the step are copied onto the character object during that step.
            morpheme.WorldPhysicControllerPos = new Vector3(4, 5, 6);
            morpheme.WorldPhysicControllerQuat = turn;

            World.Step(0.1f);

            Assert.Equal(new Vector3(4, 5, 6), character.WorldPosition);
            Near(turn * MorphemeTurn, character.WorldRotation);
            // Hips says no, and Spine below it inherits that; Head is the first bone written.
            Assert.Equal(Vector3.Zero, character.FindObject("Hips").LocalPosition);
            Assert.Equal(Vector3.Zero, character.FindObject("Hips/Spine").LocalPosition);
            var head = character.FindObject("Head");
            Assert.Equal(new Vector3(0, 0.25f, 0), head.LocalPosition);
            Assert.Equal(new Vector3(2, 2, 2), head.LocalScale);
            Near(MorphemeTurn, head.LocalRotation);
        }

        [Fact]
        public void BonesAreLeftAloneWhenOffOrLeavingRagdoll()
        {
            var character = Character();
            var morpheme = AddMorpheme(character);
            var head = character.FindObject("Head");
            int ragdollIssues = 0;
            morpheme.MorphemeRagdollIssueEvent += (s, e) => ragdollIssues++;
            // The first step writes the bones, so a later unchanged Head shows that writing is
            // off.
            World.Step(0.1f);

            morpheme.UpdateBoneTransforms = false;
            head.LocalPosition = new Vector3(9, 9, 9);
            World.Step(0.1f);
            Assert.Equal(new Vector3(9, 9, 9), head.LocalPosition);

            morpheme.UpdateBoneTransforms = true;
            // Fall followed by Walk: the step after Walk raises exactly one ragdoll issue and
            // leaves the bones alone. The next step writes them again.
            morpheme.SendMessage(morpheme.GetMessageId("Fall"));
            World.Step(0.1f);
            morpheme.SendMessage(morpheme.GetMessageId("Walk"));
            head.LocalPosition = new Vector3(9, 9, 9);
            World.Step(0.1f);
            Assert.Equal(1, ragdollIssues);
            Assert.Equal(new Vector3(9, 9, 9), head.LocalPosition);

            World.Step(0.1f);
            Assert.Equal(1, ragdollIssues);
            Assert.Equal(new Vector3(0, 0.25f, 0), head.LocalPosition);
        }

        [Fact]
        public void AnimationEventsAreRaised()
        {
            var morpheme = AddMorpheme(Character());
            var discrete = new List<string>();
            morpheme.OnDiscreteEvent += (s, e) => discrete.Add(e.TrackName + "/" + e.EventName);

            // After 0.3 s, one footstep has fired and Audio is running. By 0.8 s the second
            // footstep has fired and Audio has ended. Nothing new happens by 0.9 s.
            World.Step(0.3f);
            Assert.Equal(new[] { "Footsteps/LeftFoot" }, discrete);
            Assert.Equal(new[] { "Audio" }, morpheme.ActiveDurationEvents);

            World.Step(0.5f);
            Assert.Equal(new[] { "Footsteps/LeftFoot", "Footsteps/RightFoot" }, discrete);
            Assert.Empty(morpheme.ActiveDurationEvents);

            World.Step(0.1f);
            Assert.Equal(2, discrete.Count);
            Assert.Empty(morpheme.ActiveDurationEvents);
        }

        [Fact]
        public void MessagesChangeTheNetworkAndAreBroadcast()
        {
            var morpheme = AddMorpheme(Character());
            var broadcast = new List<int>();
            morpheme.MessageBroadcastedEvent += (s, e) => broadcast.Add(e.MessageID);
            World.Step(0.1f);

            // Both sends succeed, but their IDs are broadcast during the following step, in the
            // order 8 then 7.
            Assert.True(morpheme.SendMessage(morpheme.GetMessageId("Fall")));
            Assert.True(morpheme.SendMessage(morpheme.GetMessageId("StartRun")));
            World.Step(0.1f);

            Assert.Equal(new[] { 8, 7 }, broadcast);
            Assert.True(morpheme.IsNodeActive(4));
            Assert.False(morpheme.IsNodeActive(5));
            // An unknown ID returns false and is logged; an unknown name maps to -1.
            Assert.False(morpheme.SendMessage(42));
            Assert.Equal(-1, morpheme.GetMessageId("Jump"));
            Assert.Contains("Unknown message id 42", Log);
        }

        [Fact]
        public void ScalingMessageSetsThePlaybackRate()
        {
            var morpheme = AddMorpheme(Character());
            var discrete = new List<string>();
            morpheme.OnDiscreteEvent += (s, e) => discrete.Add(e.EventName);
            var rate = new[] { 0.5f };
            // The pin is released as soon as the call returns, so SendScalingMessage must read the
            // rate during the call.
            using (var pin = new PinnedPointer(rate))
            {
                Assert.True(morpheme.SendScalingMessage(morpheme.GetMessageId("StartRun"), pin, 1));
            }

            // With the rate at 0.5, 0.15 s brings no footstep, and the next 0.1 s brings LeftFoot.
            World.Step(0.15f);
            Assert.Empty(discrete);
            World.Step(0.1f);
            Assert.Equal(new[] { "LeftFoot" }, discrete);
        }

        [Fact]
        public void InactiveCharacterDoesNotAdvance()
        {
            var morpheme = AddMorpheme(Character());
            var discrete = new List<string>();
            morpheme.OnDiscreteEvent += (s, e) => discrete.Add(e.EventName);
            World.Step(0.1f);

            // While inactive, a 0.2 s step plays nothing. Once reactivated, the same step length
            // produces LeftFoot.
            morpheme.Active = false;
            World.Step(0.2f);
            Assert.Empty(discrete);

            morpheme.Active = true;
            World.Step(0.2f);
            Assert.Equal(new[] { "LeftFoot" }, discrete);
        }

        class DestroyableSystem : MorphemeSystemComponent
        {
            /// <summary>
            /// Exposes the protected OnDestroy so the test can destroy the system before
            /// World.Shutdown.
            /// </summary>
            public void DestroyNow() => OnDestroy();
        }

        class CollectedMorpheme : MorphemeComponent
        {
            public static bool Finalized;

            protected override void Dispose2(bool disposing)
            {
                // Records any call made with disposing false, that is, from the finalizer path.
                // The flag is static and so shared across tests.
                Finalized |= !disposing;
                base.Dispose2(disposing);
            }
        }

        /// <summary>
        /// NoInlining ensures nothing in the calling test keeps the new instance reachable, so
        /// GC.Collect can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DropMorpheme() => new CollectedMorpheme();

        [Fact]
        public void TearDownReleasesEverything()
        {
            // Created first, this instance is the one System returns, which the cast to
            // DestroyableSystem later relies on.
            World.GetGlobalComponent<DestroyableSystem>();
            var character = Character();
            var morpheme = AddMorpheme(character);
            var system = System;
            World.Step(0.1f);
            var def = morpheme.CharacterDef;

            // Destroying the object and then disposing the component unregisters it. Any later
            // call throws and logs.
            World.Destroy(character);
            morpheme.Dispose();

            Assert.False(morpheme.IsRegistered);
            Assert.Throws<ObjectDisposedException>(() => morpheme.GetBoneName(0));
            Assert.Contains("Failed to call MorphemeComponent_GetBoneName. MorphemeComponent is disposed.", Log);

            // A component that is collected undisposed still releases its native character.
            DropMorpheme();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.True(CollectedMorpheme.Finalized);

            // Networks are released before Morpheme is deinitialized.
            ((DestroyableSystem)system).DestroyNow();
            // Destroying the system deinitialises Morpheme and disposes the cached definition.
            // After Shutdown the system object itself throws.
            Assert.False(system.IsInitialized());
            Assert.Throws<ObjectDisposedException>(() => def.GetRigIndex("Hero"));

            World.Shutdown();

            Assert.Throws<ObjectDisposedException>(() => def.GetRigIndex("Hero"));
            Assert.Throws<ObjectDisposedException>(() => system.IsInitialized());
        }

        [Fact]
        public void SystemLifecycle()
        {
            var system = System;
            // Initialisation happens only on EnsureInitialization, and DeInitialize undoes it.
            Assert.False(system.IsInitialized());
            system.EnsureInitialization();
            Assert.True(system.IsInitialized());
            system.DeInitialize();
            Assert.False(system.IsInitialized());

            // Initialising between SystemQuit and SystemInit logs a warning instead of failing.
            MorphemeSystemComponent.SystemQuit();
            system.EnsureInitialization();
            MorphemeSystemComponent.SystemInit();
            Assert.Contains("Morpheme initialized before SystemInit", Log);

            // Five items split into chunks of 2, 2 and 1. A single item with the argument 4 stays
            // one chunk.
            Assert.Equal(new[] { 2, 2, 1 }, MorphemeSystemComponent.splitList(Enumerable.Range(0, 5).ToList()).Select(chunk => chunk.Count));
            Assert.Equal(new[] { 3 }, MorphemeSystemComponent.splitList(new List<int> { 3 }, 4).Single());
        }

        [Fact]
        public void ThreadCountSetsTheNumberOfBuckets()
        {
            // The count is static, so finally puts back the default of 2 for other tests. With 3
            // buckets, each character gets its own.
            MorphemeSystemComponent.MorphemeThreadCount = 3;
            try
            {
                var morphemes = new[] { AddMorpheme(Character("A")), AddMorpheme(Character("B")), AddMorpheme(Character("C")) };
                World.Step(0.1f);

                Assert.Equal(new[] { 0, 1, 2 }, morphemes.Select(m => m.morphemeThreadIdx));
            }
            finally
            {
                MorphemeSystemComponent.MorphemeThreadCount = 2;
            }
        }
    }
}
