using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Ixtarex.Engine.Tests
{
    public class CoreTests : WorldTest
    {
        /// <summary>
        /// Compared per component to 4 decimals because rotations leave float error.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.X, actual.X, 4);
            Assert.Equal(expected.Y, actual.Y, 4);
            Assert.Equal(expected.Z, actual.Z, 4);
        }

        [Fact]
        public void QuaternionRotatesComposesAndInverts()
        {
            var quarter = Quaternion.FromAngleAxis(Angle.FromRadians((float)Math.PI / 2), Vector3.Up);
            var tilt = Quaternion.FromAngleAxis(Angle.FromRadians((float)Math.PI / 2), new Vector3(1, 0, 0));

            // A quarter turn about Up takes +X to -Z.
            Near(new Vector3(0, 0, -1), quarter * new Vector3(1, 0, 0));
            // q1 * q2 rotates by q2 first, then by q1.
            Near(new Vector3(0, 1, 0), tilt * quarter * new Vector3(1, 0, 0));
            Near(new Vector3(1, 2, 3), quarter.Inverse() * (quarter * new Vector3(1, 2, 3)));
        }

        [Fact]
        public void WorldTransformFollowsTheParentChain()
        {
            var parent = new GameObject("Parent", World.Root)
            {
                LocalPosition = new Vector3(1, 0, 0),
                LocalRotation = Quaternion.FromAngleAxis(Angle.FromRadians((float)Math.PI / 2), Vector3.Up),
                LocalScale = new Vector3(2, 2, 2),
            };
            var child = new GameObject("Child", parent) { LocalPosition = new Vector3(1, 0, 0), LocalScale = new Vector3(3, 1, 1) };

            // Parent scale 2 makes local (1, 0, 0) into (2, 0, 0); the parent's quarter turn moves
            // it to (0, 0, -2); adding the parent's (1, 0, 0) gives (1, 0, -2).
            Near(new Vector3(1, 0, -2), child.WorldPosition);
            // 2·3, 2·1, 2·1.
            Near(new Vector3(6, 2, 2), child.AppliedScale);
            Assert.Same(child, World.Root.FindObject("Parent/Child"));
            // The chain ends at World.Root, so the root has no parent.
            Assert.Equal(new[] { child, parent, World.Root }, child.ParentsAndSelf);

            // The setters undo parent rotation and scale, so reading back gives the same values.
            child.WorldPosition = new Vector3(5, 1, 1);
            child.WorldRotation = Quaternion.Identity;

            Near(new Vector3(5, 1, 1), child.WorldPosition);
            Near(new Vector3(1, 0, 0), child.WorldRotation * new Vector3(1, 0, 0));
        }

        class Recorder : Component
        {
            public static List<string> Calls = new List<string>();
            public override void OnStart() => Calls.Add(GetType().Name + ".Start");
            public override void OnPostStart() => Calls.Add(GetType().Name + ".PostStart");
            public override void OnPhysicsUpdate() => Calls.Add(GetType().Name + ".Physics");
            public override void OnPostUpdate() => Calls.Add(GetType().Name + ".Post");
            public override void OnStop() => Calls.Add(GetType().Name + ".Stop");
            protected override void OnDestroy() => Calls.Add(GetType().Name + ".Destroy");
        }

        class GlobalRecorder : Recorder
        {
        }

        [Fact]
        public void FrameRunsPostedWorkThenStartsGlobalsFirst()
        {
            Recorder.Calls.Clear();
            new GameObject("Object", World.Root).AddComponent<Recorder>();
            World.GetGlobalComponent<GlobalRecorder>();
            // Posted work waits for Step and runs before any Start.
            World.Context.Post(x => Recorder.Calls.Add("Posted"), null);

            Assert.Empty(Recorder.Calls);
            World.Step(0.1f);
            World.Destroy(World.Root.FindObject("Object"));

            // In every phase, global components run before object components. Phases go Start,
            // PostStart, Physics, then Post; destroying an object raises Stop, then Destroy.
            Assert.Equal(new[] { "Posted", "GlobalRecorder.Start", "Recorder.Start", "GlobalRecorder.PostStart", "Recorder.PostStart",
                "GlobalRecorder.Physics", "Recorder.Physics", "GlobalRecorder.Post", "Recorder.Post", "Recorder.Stop", "Recorder.Destroy" }, Recorder.Calls);
            Assert.Null(World.Root.FindObject("Object"));
        }

        [Fact]
        public async System.Threading.Tasks.Task ThreadInitIsRaisedOnTheTaskThreadFirst()
        {
            var initialized = new List<int>();
            Action record = () => initialized.Add(Thread.CurrentThread.ManagedThreadId);
            World.ThreadInit += record;
            try
            {
                int worker = 0;
                // The count is checked inside the task, so worker is -1 unless ThreadInit ran on
                // that thread before the task body.
                await World.RunTask(() => worker = initialized.Count > 0 ? Thread.CurrentThread.ManagedThreadId : -1);

                Assert.Contains(worker, initialized);
            }
            finally
            {
                World.ThreadInit -= record;
            }
        }
    }
}
