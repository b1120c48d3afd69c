/*
 * Nodes of a scene tree, each holding a parent link, a child list and attached components. Local
 * transforms are stored; world position, rotation and accumulated scale are recomputed on every
 * read by walking up through the parents, and the world setters convert back into the parent's
 * frame. World reads ComponentsInHierarchy each frame and calls Detach after destroying a subtree.
 * A Monitor pair lets one thread write a batch of transforms under the object's lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A node of the scene: a name, a local transform relative to its parent, child objects and
    /// components.
    /// </summary>
    public class GameObject
    {
        readonly List<GameObject> children = new List<GameObject>();
        readonly List<Component> components = new List<Component>();

        public GameObject(string name, GameObject parent)
        {
            Name = name;
            Parent = parent;
            // A null parent makes a root, as World.Root is. Sibling names may repeat, and lookups
            // then return the first one added.
            parent?.children.Add(this);
        }

        public string Name { get; }

        GameObject Parent { get; set; }

        internal IEnumerable<GameObject> Children => children;

        public IEnumerable<Component> Components => components;

        public IEnumerable<GameObject> ParentsAndSelf
        {
            get
            {
                for (var gameObject = this; gameObject != null; gameObject = gameObject.Parent)
                {
                    yield return gameObject;
                }
            }
        }

        /// <summary>
        /// Attaches the component, then creates it, so properties set beforehand are seen by
        /// OnCreate.
        /// </summary>
        public T AddComponent<T>(T component) where T : Component
        {
            // The owner is set and the component listed before Create, so OnCreate can already
            // find it and its siblings through GetComponent.
            component.GameObject = this;
            components.Add(component);
            component.Create();
            return component;
        }

        public T AddComponent<T>(params object[] constructorArguments) where T : Component
        {
            // Activator picks the constructor that matches the given arguments and throws if none
            // does.
            return AddComponent((T)Activator.CreateInstance(typeof(T), constructorArguments));
        }

        /// <summary>
        /// Each level checks all of its direct children before descending, so a direct child wins
        /// over a deeper namesake. Null means no match anywhere searched.
        /// </summary>
        public GameObject GetChildByName(string name, bool recursive)
        {
            foreach (var child in children)
            {
                if (child.Name == name)
                {
                    return child;
                }
            }
            if (recursive)
            {
                foreach (var child in children)
                {
                    var found = child.GetChildByName(name, true);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Follows a '/'-separated path of child names.
        /// </summary>
        public GameObject FindObject(string path)
        {
            var gameObject = this;
            // Empty segments are dropped, so "Hero//Hips/" works like "Hero/Hips" and an empty
            // path returns this object. A missing segment turns the rest into null instead of
            // throwing.
            foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                gameObject = gameObject?.GetChildByName(name, false);
            }
            return gameObject;
        }

        internal void Detach()
        {
            // Only the tree link is cut here; components are stopped and destroyed by
            // World.Destroy before this runs.
            Parent?.children.Remove(this);
            Parent = null;
        }

        internal IEnumerable<Component> ComponentsInHierarchy()
        {
            // Builds a snapshot: this object's components first, then each child's subtree depth
            // first, in child order.
            return components.Concat(children.SelectMany(child => child.ComponentsInHierarchy())).ToList();
        }

        #region Transform
        public Vector3 LocalPosition { get; set; } = Vector3.Zero;
        public Quaternion LocalRotation { get; set; } = Quaternion.Identity;
        public Vector3 LocalScale { get; set; } = new Vector3(1, 1, 1);

        /// <summary>
        /// Multiplies scales component-wise from the root down. A parent of (2, 2, 2) over a local
        /// (1, 3, 1) gives (2, 6, 2).
        /// </summary>
        public Vector3 AppliedScale => Parent == null ? LocalScale : Parent.AppliedScale * LocalScale;

        public Quaternion WorldRotation
        {
            get { return Parent == null ? LocalRotation : Parent.WorldRotation * LocalRotation; }
            // Inverts the getter: local = parentWorld⁻¹ × world, so reading it back returns the
            // value set.
            set { LocalRotation = Parent == null ? value : Parent.WorldRotation.Inverse() * value; }
        }

        public Vector3 WorldPosition
        {
            // The parent's accumulated scale applies, not this object's own. With the parent at
            // (1, 0, 0), unrotated and scaled (2, 2, 2), a local (0, 1, 0) reads as (1, 2, 0).
            get { return Parent == null ? LocalPosition : Parent.WorldPosition + Parent.WorldRotation * (Parent.AppliedScale * LocalPosition); }
            set
            {
                if (Parent == null)
                {
                    LocalPosition = value;
                }
                else
                {
                    var scale = Parent.AppliedScale;
                    // Undoes the getter step by step: subtract the parent's position, unrotate,
                    // then divide per axis. Setting (1, 2, 0) with the parent above stores (0, 1,
                    // 0).
                    LocalPosition = Parent.WorldRotation.Inverse() * (value - Parent.WorldPosition) * new Vector3(1 / scale.X, 1 / scale.Y, 1 / scale.Z);
                }
            }
        }

        /// <summary>
        /// Holds the object for one thread while a batch of transforms is written, so other threads
        /// never see half of it.
        /// </summary>
        public void BeginTransformUpdate()
        {
            // Monitor is re-entrant on the same thread. Each Begin must be matched by an End on
            // that same thread, or Exit throws. Only code that takes this lock is held off.
            Monitor.Enter(this);
        }

        public void EndTransformUpdate()
        {
            Monitor.Exit(this);
        }
        #endregion
    }
}
