/*
 * Builds a physics ragdoll from the Morpheme physics rig of the MorphemeComponent on the same
 * object when this component is created, and lets gameplay switch it on later. OnCreate fetches
 * the MorphemeComponent first, and CreateRagdoll then reads its rig definition. For each bone it
 * adds a collider and a kinematic rigid body per rig shape, on the child object whose name matches
 * the bone. For each joint it adds a ragdoll constraint on the child whose name matches the joint.
 * Every rigid body created goes into a list, so ActivateRagdoll can make them all dynamic at once.
 */
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    [Component("Animation/MorphemeRagdoll", true)]
    public class MorphemeRagdollComponent : Component
    {
        /// <summary>
        /// Assigned in OnCreate before CreateRagdoll runs, because CreateRagdoll reads its
        /// CharacterDef and MorphemeRigName.
        /// </summary>
        MorphemeComponent morpheme;

        /// <summary>
        /// Holds every rigid body CreateRagdoll adds, one per capsule or box shape, so
        /// ActivateRagdoll can reach all of them.
        /// </summary>
        List<RigidBodyComponent> rigidBodies = new List<RigidBodyComponent>();
 
        protected override void OnCreate()
        {
            base.OnCreate();

            morpheme = this.GetComponent<MorphemeComponent>();

            CreateRagdoll();
        }

        public override void OnPostStart()
        {
            base.OnPostStart();
        }

        void CreateRagdoll()
        {
            // The using block disposes the rig definition once all bones and joints have been
            // processed.
            using (PhysicsRigDef rigDef = morpheme.CharacterDef.GetPhysicsRigDef(morpheme.MorphemeRigName))
            {
                int numBones = rigDef.GetNumberOfBones();
                int numJoints = rigDef.GetNumberOfJoints();

                for (int boneIndex = 0; boneIndex < numBones; ++boneIndex)
                {
                    PhysicsRigDef.Bone physicsBone = rigDef.GetBone(boneIndex);
                    // A bone with no matching child object is skipped, so its shapes produce no
                    // collider or body.
                    GameObject boneGameObject = this.GameObject.GetChildByName(physicsBone.Name, true);

                    if (boneGameObject != null)
                    {
                        // This allows to support case when bone has multiple colliders / rbs / boxes /capsules
                        // and is not recommended to use colliders WITHOUT rigidBodies
                        foreach (PhysicsRigDef.CapsuleShape shape in physicsBone.Capsules)
                        {
                            // The capsule starts as a segment centred on the origin along the up
                            // axis, reaching half the height each way; with height 2 the ends are
                            // -Up and +Up before the shape transform is applied.
                            Vector3 p0 = -Vector3.Up * shape.height / 2.0f;
                            Vector3 p1 = Vector3.Up * shape.height / 2.0f;
                            // Each end is scaled, then rotated, then translated by the shape
                            // transform, in that order; changing the order would place the segment
                            // differently.
                            p0 = p0 * shape.transform.Scale;
                            p0 = shape.transform.Rotation * p0;
                            p0 = p0 + shape.transform.Translation;
                            p1 = p1 * shape.transform.Scale;
                            p1 = shape.transform.Rotation * p1;
                            p1 = p1 + shape.transform.Translation;

                            CapsuleColliderComponent capsuleCollider = boneGameObject.AddComponent<CapsuleColliderComponent>(p0, p1, shape.radius);
                            capsuleCollider.CanSave = false;

                            // Each shape gets its own rigid body, which starts kinematic so it is
                            // not simulated until ActivateRagdoll runs.
                            RigidBodyComponent rigidBody = boneGameObject.AddComponent<RigidBodyComponent>();
                            rigidBody.CanSave = false;
                            rigidBody.AnimationMode = RigidBodyAnimationMode.Kinematic;
                            rigidBodies.Add(rigidBody);
                        }

                        foreach (PhysicsRigDef.BoxShape shape in physicsBone.Boxes)
                        {
                            // The box centre starts at zero, so scaling and rotating leave it at
                            // zero and the centre ends up equal to the shape translation.
                            Vector3 p0 = Vector3.Zero;
                            p0 = p0 * shape.transform.Scale;
                            p0 = shape.transform.Rotation * p0;
                            p0 = p0 + shape.transform.Translation;
                            // Rotating the extents can make some components negative, so each axis
                            // is made non-negative before the box is created.
                            Vector3 extents = shape.transform.Rotation * shape.extents;
                            extents.X = GameMath.Abs(extents.X);
                            extents.Y = GameMath.Abs(extents.Y);
                            extents.Z = GameMath.Abs(extents.Z);

                            BoxColliderComponent boxCollider = boneGameObject.AddComponent<BoxColliderComponent>(p0, extents);
                            boxCollider.CanSave = false;

                            RigidBodyComponent rigidBody = boneGameObject.AddComponent<RigidBodyComponent>();
                            rigidBody.CanSave = false;
                            rigidBody.AnimationMode = RigidBodyAnimationMode.Kinematic;
                            rigidBodies.Add(rigidBody);
                        }
                    }
                }

                for (int jointIndex = 0; jointIndex < numJoints; ++jointIndex)
                {
                    PhysicsRigDef.Joint joint = rigDef.GetJoint(jointIndex);
                    // Joints are matched to child objects by name in the same way as bones, and a
                    // joint with no match gets no constraint.
                    GameObject jointGameObject = this.GameObject.GetChildByName(joint.Name, true);

                    if (jointGameObject != null)
                    {
                        RagdollConstraintComponent rlc = jointGameObject.AddComponent<RagdollConstraintComponent>();
                        rlc.CanSave = false;

                        rlc.AxisRotationInParentSpace = joint.Data.axisRotationInParentSpace;
                        rlc.ReferenceAxisRotation = joint.Data.referenceRotation;
                        rlc.Pivot = joint.Data.pivot;
                        // The rig stores its limits in radians, and each one is wrapped as an
                        // Angle for the constraint.
                        rlc.PlaneMin = Angle.FromRadians(joint.Data.planeMinAngle);
                        rlc.PlaneMax = Angle.FromRadians(joint.Data.planeMaxAngle);
                        rlc.TwistMin = Angle.FromRadians(joint.Data.twistMinAngle);
                        rlc.TwistMax = Angle.FromRadians(joint.Data.twistMaxAngle);
                        rlc.ConeAngle = Angle.FromRadians(joint.Data.coneAngle);
                    }
                }
            }
        }

        /// <summary>
        /// Switches every collected body from kinematic to dynamic so physics takes over; no method
        /// here switches them back.
        /// </summary>
        public void ActivateRagdoll()
        {
            rigidBodies.ForEach(x => x.AnimationMode = RigidBodyAnimationMode.Dynamic);
        }
    }
}
