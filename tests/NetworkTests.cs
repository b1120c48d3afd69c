using System.Collections.Generic;
using System.Linq;
using Ixtarex.Util;
using Xunit;

namespace Ixtarex.Engine.Tests
{
    public class NetworkTests : WorldTest
    {
        [Fact]
        public void ControlParametersReadBack()
        {
            var morpheme = AddMorpheme(Character());

            morpheme.SetFloat(3, 1.5f);
            morpheme.SetInt(3, -4);
            morpheme.SetUInt(4, 7);
            morpheme.SetBool(1, true);
            morpheme.SetVector3(5, new Vector3(1, 2, 3));
            morpheme.SetFloat(99, 1);

            Assert.Equal(1.5f, morpheme.GetFloat(3));
            Assert.Equal(-4, morpheme.GetInt(3));
            Assert.Equal(7u, morpheme.GetUInt(4));
            Assert.True(morpheme.GetBool(1));
            Assert.False(morpheme.GetBool(3));
            Assert.Equal(new Vector3(1, 2, 3), morpheme.GetVector3(5));
            Assert.Equal(0, morpheme.GetFloat(99));
            Assert.Contains("WARNING: Unknown control parameter node id 99", Log);
        }

        [Fact]
        public void NodesAndTagsFollowTheActiveState()
        {
            var morpheme = AddMorpheme(Character());

            Assert.Equal(4, morpheme.GetNodeIDFromNodeName("Run"));
            Assert.Equal(-1, morpheme.GetNodeIDFromNodeName("Swim"));
            Assert.Equal(3, morpheme.GetNodeIDFromTagName("Locomotion"));
            Assert.Equal(-1, morpheme.GetNodeIDFromTagName("Swimming"));
            Assert.Equal("Run", morpheme.GetNodeNameFromNodeID(4));
            Assert.Null(morpheme.GetNodeNameFromNodeID(99));
            Assert.Equal(1, morpheme.GetAnimationDuration(3));
            Assert.Equal(0, morpheme.GetAnimationDuration(1));
            Assert.Equal("Combat", morpheme.GetAnimSetName(1));
            Assert.Null(morpheme.GetAnimSetName(2));

            World.Step(0.1f);
            Assert.True(morpheme.IsNodeActive(3));
            Assert.True(morpheme.IsNodeActive(1));
            Assert.False(morpheme.IsNodeActive(4));
            Assert.True(morpheme.IsTagActive("Locomotion"));
            Assert.False(morpheme.IsTagActive("Ragdoll"));
            Assert.False(morpheme.IsTagActive("Swimming"));

            morpheme.SendMessage(morpheme.GetMessageId("Fall"));
            Assert.True(morpheme.IsNodeActive(3));
            World.Step(0.1f);
            Assert.True(morpheme.IsTagActive("Ragdoll"));
            Assert.False(morpheme.IsTagActive("Locomotion"));
        }

        [Fact]
        public void ActiveNodesBeyondTheBufferAreClamped()
        {
            var chain = "rig Hero\n" + string.Join("\n", Enumerable.Range(0, 50).Reverse().Select(i => $"node {i} {i - 1} N{i}"));
            var morpheme = AddMorpheme(Character(), path: WriteNetwork("chain.nmb", chain));

            World.Step(0.1f);

            Assert.Contains("There are too many nodes actives (50) to contain in the cached list for Hero", Log);
            Assert.True(morpheme.IsNodeActive(49));
            Assert.True(morpheme.IsNodeActive(2));
            Assert.False(morpheme.IsNodeActive(1));
        }

        [Fact]
        public void TransformsAndFlagsReadBackAndDriveTheBones()
        {
            var character = Character();
            var morpheme = AddMorpheme(character);
            var turn = Quaternion.FromAngleAxis(Angle.FromRadians(1), Vector3.Up);

            morpheme.WorldVisualPos = new Vector3(1, 2, 3);
            morpheme.WorldVisualQuat = turn;
            morpheme.ControllerGravityEnabled = false;
            morpheme.UpdateTrajectory = false;
            var transforms = Enumerable.Range(1, 3).Select(i => new Transform { Translation = new Vector3(i, 0, 0), Rotation = Quaternion.Identity, Scale = new Vector3(i, i, i) }).ToArray();
            using (var pin = new PinnedPointer(transforms))
            {
                morpheme.UpdateBonesTransforms(pin);
            }
            World.Step(0.1f);

            Assert.Equal(new Vector3(1, 2, 3), morpheme.WorldVisualPos);
            Assert.Equal(turn, morpheme.WorldVisualQuat);
            Assert.False(morpheme.ControllerGravityEnabled);
            Assert.False(morpheme.UpdateTrajectory);
            Assert.True(morpheme.UpdateBoneTransforms);
            Assert.Equal("Head", morpheme.GetBoneName(2));
            Assert.Equal(new Vector3(2, 0, 0), character.FindObject("Hips/Spine").LocalPosition);
            Assert.Equal(new Vector3(3, 3, 3), character.FindObject("Head").LocalScale);
            Assert.False(morpheme.IsInRagdoll());
            morpheme.SendMessage(morpheme.GetMessageId("Fall"));
            Assert.True(morpheme.IsInRagdoll());
        }

        [Fact]
        public void SyncPacketCarriesMarkedParametersAndMessages()
        {
            var source = AddMorpheme(Character("A"));
            var target = AddMorpheme(Character("B"));
            var broadcast = new List<int>();
            target.MessageBroadcastedEvent += (s, e) => broadcast.Add(e.MessageID);
            source.InitNetworkSerialization();
            source.InitNetworkSerializationPacket();
            source.SetControlParamSerializationDesc(3, true, false, 1, 0, 16);
            source.SetControlParamSerializationDescWithRange(4, true, true, 0, 10, 8);
            source.SetSerializeMessageID(7, true);
            source.SetFloat(3, 2.5f);
            source.SetVector3(4, new Vector3(1, 2, 3));
            source.SetInt(1, 5);
            source.SendMessage(8);
            source.SendMessage(7);

            target.SetNetworkSyncPacket(source.CreateNetworkSyncPacket());
            World.Step(0.1f);

            Assert.True(source.IsNetworkSerializationEnabled);
            Assert.False(target.IsNetworkSerializationEnabled);
            Assert.Equal(2.5f, target.GetFloat(3));
            Assert.Equal(new Vector3(1, 2, 3), target.GetVector3(4));
            Assert.Equal(0, target.GetInt(1));
            Assert.Equal(new[] { 7 }, broadcast);
            Assert.True(target.IsNodeActive(4));

            source.SetAllControlParamSerialization(true);
            source.SendMessage(7);
            source.ClearAllNetworkSerializationMessage();
            var packet = source.CreateNetworkSyncPacket();
            Assert.Equal(8 + 3 * 20, source.GetNetworkSyncPacketSize());
            target.SetNetworkSyncPacket(packet);
            World.Step(0.1f);

            Assert.Equal(5, target.GetInt(1));
            Assert.Equal(new[] { 7 }, broadcast);
        }

        [Fact]
        public void RagdollIsBuiltFromThePhysicsRig()
        {
            var character = Character();
            AddMorpheme(character);
            var ragdoll = character.AddComponent(new MorphemeRagdollComponent());
            var hips = character.FindObject("Hips");

            var capsule = hips.Components.OfType<CapsuleColliderComponent>().Single();
            Assert.Equal(new Vector3(0, 0, 0), capsule.Point0);
            Assert.Equal(new Vector3(0, 2, 0), capsule.Point1);
            Assert.Equal(0.25f, capsule.Radius);
            var box = hips.Components.OfType<BoxColliderComponent>().Single();
            Assert.Equal(new Vector3(1, 0, 0), box.Center);
            Assert.Equal(3, box.Extents.X, 4);
            Assert.Equal(2, box.Extents.Y, 4);
            Assert.Equal(1, box.Extents.Z, 4);
            var bodies = hips.Components.OfType<RigidBodyComponent>().ToList();
            Assert.Equal(2, bodies.Count);
            Assert.All(bodies, body => Assert.Equal(RigidBodyAnimationMode.Kinematic, body.AnimationMode));
            Assert.All(hips.Components.Where(c => !(c is MorphemeComponent)), c => Assert.False(c.CanSave));
            var constraint = character.FindObject("Hips/Spine").Components.OfType<RagdollConstraintComponent>().Single();
            Assert.Equal(new Vector3(0, 0.5f, 0), constraint.Pivot);
            Assert.Equal(-0.5f, constraint.PlaneMin.Radians);
            Assert.Equal(0.25f, constraint.TwistMax.Radians);
            Assert.Equal(1.5f, constraint.ConeAngle.Radians);

            ragdoll.ActivateRagdoll();

            Assert.All(bodies, body => Assert.Equal(RigidBodyAnimationMode.Dynamic, body.AnimationMode));
        }

        class Animator : MorphemeCharacterAnimatorComponent
        {
            public MorphemeComponent MorphemeAtInit;
            public override Dictionary<int, string> AnimIndexToTagTable => null;
            public override Dictionary<string, int> AnimIndex_Values => null;
            public override void InitNodeId() => MorphemeAtInit = Morpheme;
            public override void InitNetworkSerialization() { }
            public override void SetClipRatio(float ratio) { }
        }

        [Fact]
        public void AnimatorFindsItsMorphemeAndDummy()
        {
            var character = Character();
            var morpheme = AddMorpheme(character);

            var animator = character.AddComponent(new Animator { DummyPath = "Props/Dummy" });

            Assert.Same(morpheme, animator.MorphemeAtInit);
            Assert.Null(animator.Dummy);
            var dummy = new GameObject("Dummy", new GameObject("Props", World.Root));
            Assert.Same(dummy, animator.Dummy);
            animator.DummyPath = "Props";
            Assert.Same(dummy, animator.Dummy);
        }
    }
}
