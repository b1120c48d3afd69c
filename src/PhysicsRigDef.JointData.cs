/*
 * Holds one joint's limit description as a plain value struct that native code fills through a
 * pointer, so its field order and types form part of the native layout.
 */
namespace Ixtarex.Engine
{
    public partial class PhysicsRigDef
    {
        public struct JointData
        {
            public Quaternion axisRotationInParentSpace;
            public Quaternion referenceRotation;
            public Vector3 pivot;
            public float planeMinAngle;
            public float planeMaxAngle;
            public float twistMinAngle;
            public float twistMaxAngle;
            public float coneAngle;
            public float angularLimitTauFactor;
        }
    }
}
