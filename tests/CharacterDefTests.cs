/*
 * Checks the character network definitions returned by System.GetCharacterNetwork. Each test
 * writes a network file into Folder, loads it, and checks caching, load errors, name lookups,
 * prediction and physics-rig data. The last test also checks what happens after the rig is
 * disposed. Failures are checked both as exceptions and as messages in Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Ixtarex.Engine.Tests
{
    public class CharacterDefTests : WorldTest
    {
        [Fact]
        public void NetworkIsLoadedWithItsAnimationsAndCached()
        {
            // Loads the default network content under a little-endian 64-bit style name.
            var def = System.GetCharacterNetwork(WriteNetwork("hero_LE64.nmb"));

            Assert.Same(def, System.GetCharacterNetwork(Path.Combine(Folder, "hero_LE64.nmb")));
            // The same instance comes back for the same path and for the LE32 name beside it, so
            // those names share one cached definition.
            Assert.Same(def, System.GetCharacterNetwork(Path.Combine(Folder, "hero_LE32.nmb")));
            // The animation files were read back from the network's folder.
            var prediction = new CharacterDef.PredictionData(1);
            // Uses one float slot; Predict by node name succeeds only if the animations were
            // found.
            prediction.SetFloat(0, 2);
            Assert.True(def.Predict("Walk", "Speed", "Hero", prediction));
        }

        [Fact]
        public void RejectedOrMissingNetworkThrows()
        {
            // These contents are rejected by the loader.
            var rejected = WriteNetwork("bad.nmb", "rig Hero\nbone Hips 1 2\n");

            // A rejected file throws KeyNotFoundException and logs the path. A missing file throws
            // some IOException subtype, which ThrowsAny accepts.
            Assert.Throws<KeyNotFoundException>(() => System.GetCharacterNetwork(rejected));
            Assert.Contains("MORPHEME UNABLE TO LOAD: " + rejected, Log);
            Assert.ThrowsAny<IOException>(() => System.GetCharacterNetwork(Path.Combine(Folder, "none.nmb")));
        }

        [Fact]
        public void DefinitionAnswersFromTheNetwork()
        {
            var def = System.GetCharacterNetwork(WriteNetwork());

            // Unknown names give -1 or false rather than an exception.
            Assert.Equal(0, def.GetRigIndex("Hero"));
            Assert.Equal(-1, def.GetRigIndex("Villain"));
            Assert.Equal(4, def.GetNodeIDFromNodeName("Run"));
            Assert.Equal(-1, def.GetNodeIDFromNodeName("Swim"));
            Assert.True(def.HasPhysicsRigDef("Hero"));
            Assert.False(def.HasPhysicsRigDef("Villain"));
        }

        [Fact]
        public void PredictionScalesFloatsAndKeepsVectors()
        {
            var def = System.GetCharacterNetwork(WriteNetwork());
            // Three slots holding a float, a vector and a quaternion, so each kind's handling can
            // be checked.
            var data = new CharacterDef.PredictionData(3);
            data.SetFloat(0, 2);
            data.SetVector3(1, new Vector3(1, 2, 3));
            data.SetQuaternion(2, new Quaternion { X = 0.5f, Y = 0.5f, Z = 0.5f, W = 0.5f });

            // Predict also accepts a node ID.
            Assert.True(def.Predict(def.GetNodeIDFromNodeName("Run"), "Speed", "Hero", data));

            // Only the float is changed, from 2 to 8; the vector and quaternion come back as
            // written.
            Assert.Equal(8, data.GetFloat(0));
            Assert.Equal(new Vector3(1, 2, 3), data.GetVector3(1));
            Assert.Equal(new Quaternion { X = 0.5f, Y = 0.5f, Z = 0.5f, W = 0.5f }, data.GetQuaternion(2));
            // An unknown parameter, a node without that prediction, and an unknown rig each return
            // false.
            Assert.False(def.Predict("Run", "Jump", "Hero", data));
            Assert.False(def.Predict("Root", "Speed", "Hero", data));
            Assert.False(def.Predict("Run", "Speed", "Villain", data));
            // Still 8, not 32, so a failed Predict does not scale the data again.
            Assert.Equal(8, data.GetFloat(0));
            // A component answers the same query through GetAnimationSpeed.
            Assert.Equal(4, AddMorpheme(Character()).GetAnimationSpeed(4, "Speed"));
        }

        [Fact]
        public void PhysicsRigIsReadAsWritten()
        {
            var rig = System.GetCharacterNetwork(WriteNetwork()).GetPhysicsRigDef("Hero");

            Assert.Equal(2, rig.GetNumberOfBones());
            var hips = rig.GetBone(0);
            Assert.Equal("Hips", hips.Name);
            Assert.Equal(new Vector3(0, 1, 0), hips.Transform.Translation);
            Assert.Equal(new Vector3(1, 1, 1), hips.Transform.Scale);
            Assert.Equal(2, hips.Capsules[0].height);
            Assert.Equal(0.25f, hips.Capsules[0].radius);
            Assert.Equal(new Vector3(1, 2, 3), hips.Boxes[0].extents);
            // The box carries its own rotation in its transform.
            Assert.Equal(0.7071068f, hips.Boxes[0].transform.Rotation.Y);
            Assert.Equal(1, rig.GetNumberOfJoints());
            var joint = rig.GetJoint(0);
            Assert.Equal("Spine", joint.Name);
            Assert.Equal(new Vector3(0, 0.5f, 0), joint.Data.pivot);
            Assert.Equal(-0.25f, joint.Data.twistMinAngle);
            Assert.Equal(1.5f, joint.Data.coneAngle);
            Assert.Equal(0.8f, joint.Data.angularLimitTauFactor);

            // A second Dispose is harmless. Later calls throw ObjectDisposedException and log the
            // native call's name.
            rig.Dispose();
            rig.Dispose();
            Assert.Throws<ObjectDisposedException>(() => rig.GetJoint(0));
            Assert.Contains("PhysicsRigDef_GetJointName_private. PhysicsRigDef is disposed", Log);
        }
    }
}
