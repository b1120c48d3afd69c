/*
 * Builds managed snapshots of one bone or one joint from the guarded native accessors. A bone
 * gathers its name, transform, and every capsule and box; a joint gathers its name and limit data.
 */
using System;
using System.Linq;

namespace Ixtarex.Engine
{
    public partial class PhysicsRigDef
    {
        public class Bone
        {
            public String Name { get; set; }
            public Transform Transform { get; set; }
            public CapsuleShape[] Capsules{ get; set; }
            public BoxShape[] Boxes{ get; set; }
        }

        public class Joint
        {
            public String Name { get; set; }
            public JointData Data { get; set; }
        }

        /// <summary>
        /// Reads each count first, then fetches each index; a bone without shapes gets empty
        /// arrays.
        /// </summary>
        public Bone GetBone(int boneIndex)
        {
            return new Bone
            {
                Name = GetBoneName_private(boneIndex),
                Transform = GetBoneTransform_private(boneIndex),
                Capsules = System.Linq.Enumerable.Range(0, GetNumberOfCapsuleShapes(boneIndex)).Select(capsuleIndex => GetCapsule(boneIndex, capsuleIndex)).ToArray(),
                Boxes = System.Linq.Enumerable.Range(0, GetNumberOfBoxShapes(boneIndex)).Select(boxIndex => GetBox(boneIndex, boxIndex)).ToArray(),
            };
        }

        /// <summary>
        /// Removes every "Limit" from the native name, so "HipLimit" becomes "Hip".
        /// </summary>
        public Joint GetJoint(int jointIndex)
        {
            return new Joint
            {
                Name = GetJointName_private(jointIndex).Replace("Limit", ""),
                Data = GetJointData_private(jointIndex)
            };
        }
    }
}
