/*
 * Defines box and capsule shape structs, each with a transform, that native code fills through
 * pointers.
 */
namespace Ixtarex.Engine
{
    public partial class PhysicsRigDef {

        public struct BoxShape
        {
            public Transform transform;
            public Vector3 extents;
        }

        public struct CapsuleShape
        {
            public Transform transform;
            public float height;
            public float radius;
        }
    }
}
