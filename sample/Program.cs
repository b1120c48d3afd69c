/*
 * Runs one complete session of the Morpheme components. It starts the system, builds a five-bone
 * character under the World root and attaches an animation component and a ragdoll component. It
 * then steps six frames of 0.3 s each, printing the events, duration events and tag state that
 * come back, and sends StartWalk before frame 2. Finally it prints the resulting transforms,
 * counts the ragdoll's bodies and constraints, and activates the ragdoll. SystemInit runs before
 * anything touches Morpheme, since initialising Morpheme earlier logs a warning. Teardown runs in
 * reverse order: the World is shut down before the threads and the system are quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixtarex.Engine.Sample
{
    /// <summary>
    /// The host's part: starts Morpheme, puts a character in the World, steps frames and prints
    /// what the module gives back, then shuts everything down.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The names match the hierarchy built in Main. All five are searched by BoneComponents,
        /// and only the first three are printed. GetChildByName returns null for a name that is not
        /// in the tree, so BoneComponents would then fail on reading Components.
        /// </summary>
        static readonly string[] BoneNames = { "Hips", "Spine", "Head", "LeftLeg", "RightLeg" };

        static void Main()
        {
            MorphemeSystemComponent.SystemInit();

            // The character sits at (2, 0, 5) under the root. Hips, Spine and Head form a chain,
            // and both legs hang off Hips.
            var character = new GameObject("Hero", World.Root) { LocalPosition = new Vector3(2, 0, 5) };
            var hips = new GameObject("Hips", character);
            var spine = new GameObject("Spine", hips);
            new GameObject("Head", spine);
            new GameObject("LeftLeg", hips);
            new GameObject("RightLeg", hips);

            // The initializer runs before AddComponent, so OnCreate already sees the network path
            // and the rig name.
            var morpheme = character.AddComponent(new MorphemeComponent
            {
                MorphemeNetworkPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Hero.nmb"),
                MorphemeRigName = "Hero",
            });
            var ragdoll = character.AddComponent(new MorphemeRagdollComponent());

            // Both handlers are attached before the first Step, so events raised in frame 0 are
            // printed too.
            morpheme.OnDiscreteEvent += (s, e) => Console.WriteLine("  discrete event {0}/{1}", e.TrackName, e.EventName);
            morpheme.MessageBroadcastedEvent += (s, e) => Console.WriteLine("  broadcast message {0}", e.MessageID);

            for (int frame = 0; frame < 6; frame++)
            {
                if (frame == 2)
                {
                    // GetMessageId gives -1 for an unknown name, and SendMessage then returns
                    // false, which is what gets printed.
                    Console.WriteLine("Sending StartWalk: {0}", morpheme.SendMessage(morpheme.GetMessageId("StartWalk")));
                }
                Console.WriteLine("Frame {0}", frame);
                World.Step(0.3f);
                Console.WriteLine("  active duration events: {0}", string.Join(", ", morpheme.ActiveDurationEvents));
                Console.WriteLine("  Moving tag active: {0}", morpheme.IsTagActive("Moving"));
            }

            Console.WriteLine("Character position {0}, rotation {1}", character.WorldPosition, character.WorldRotation);
            foreach (var name in BoneNames.Take(3))
            {
                var bone = character.GetChildByName(name, true);
                Console.WriteLine("Bone {0}: position {1}, rotation {2}, scale {3}", name, bone.LocalPosition, bone.LocalRotation, bone.LocalScale);
            }

            // ToList keeps these exact instances, so their AnimationMode can be read again after
            // ActivateRagdoll. Only the five bone objects are searched, not the character itself.
            var bodies = BoneComponents(character).OfType<RigidBodyComponent>().ToList();
            Console.WriteLine("Ragdoll: {0} rigid bodies, {1} constraints", bodies.Count, BoneComponents(character).OfType<RagdollConstraintComponent>().Count());
            ragdoll.ActivateRagdoll();
            Console.WriteLine("After ActivateRagdoll: {0}", string.Join(", ", bodies.Select(body => body.AnimationMode)));

            // Shutdown destroys the scene and the global components and runs their posted work
            // while Morpheme is still up.
            World.Shutdown();
            MorphemeSystemComponent.ThreadQuit();
            MorphemeSystemComponent.SystemQuit();
        }

        static IEnumerable<Component> BoneComponents(GameObject character)
        {
            return BoneNames.SelectMany(name => character.GetChildByName(name, true).Components);
        }
    }
}
