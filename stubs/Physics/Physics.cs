// Stand-in for the engine's Havok physics layer, which can't be had here. It hands out the two
// native handles the animation runtime is initialised with and keeps the values the ragdoll code
// gives its colliders, bodies and constraints; it simulates nothing.
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class PhysicsComponent : Component
    {
        IntPtr world;
        IntPtr heapAllocator;

        /// <summary>
        /// Havok prepares each thread's memory here; the stand-in has nothing to prepare.
        /// </summary>
        public static void ThreadInit()
        {
        }

        public IntPtr GetWorld()
        {
            if (world == IntPtr.Zero)
            {
                world = Marshal.AllocHGlobal(1);
            }
            return world;
        }

        public IntPtr GetHeapAllocator()
        {
            if (heapAllocator == IntPtr.Zero)
            {
                heapAllocator = Marshal.AllocHGlobal(1);
            }
            return heapAllocator;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Marshal.FreeHGlobal(world);
            Marshal.FreeHGlobal(heapAllocator);
            world = IntPtr.Zero;
            heapAllocator = IntPtr.Zero;
        }
    }

    public enum RigidBodyAnimationMode
    {
        Kinematic,
        Dynamic,
    }

    public class RigidBodyComponent : Component
    {
        public RigidBodyAnimationMode AnimationMode { get; set; }
    }

    public class CapsuleColliderComponent : Component
    {
        public Vector3 Point0 { get; }
        public Vector3 Point1 { get; }
        public float Radius { get; }

        public CapsuleColliderComponent(Vector3 point0, Vector3 point1, float radius)
        {
            Point0 = point0;
            Point1 = point1;
            Radius = radius;
        }
    }

    public class BoxColliderComponent : Component
    {
        public Vector3 Center { get; }
        public Vector3 Extents { get; }

        public BoxColliderComponent(Vector3 center, Vector3 extents)
        {
            Center = center;
            Extents = extents;
        }
    }

    public class RagdollConstraintComponent : Component
    {
        public Quaternion AxisRotationInParentSpace { get; set; }
        public Quaternion ReferenceAxisRotation { get; set; }
        public Vector3 Pivot { get; set; }
        public Angle PlaneMin { get; set; }
        public Angle PlaneMax { get; set; }
        public Angle TwistMin { get; set; }
        public Angle TwistMax { get; set; }
        public Angle ConeAngle { get; set; }
    }
}
