using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The length of one frame.
    /// </summary>
    public struct TimeStep
    {
        public float Seconds;
    }

    /// <summary>
    /// The running scene: its root object, the global components and the frame loop.
    /// </summary>
    public static class World
    {
        static readonly List<Component> globalComponents = new List<Component>();
        static readonly WorldContext context = new WorldContext();

        static int worldGeneration = 1;

        /// <summary>
        /// The world generation this thread raised ThreadInit for; a new world initialises it again.
        /// </summary>
        [ThreadStatic]
        static int threadGeneration;

        public static GameObject Root { get; private set; } = new GameObject("Root", null);

        public static TimeStep DeltaTime { get; private set; }

        public static SynchronizationContext Context => context;

        public static PhysicsComponent Physics => GetGlobalComponent<PhysicsComponent>();

        /// <summary>
        /// Raised once on each worker thread, before the first world work it runs.
        /// </summary>
        public static event Action ThreadInit;

        public static T GetGlobalComponent<T>() where T : Component, new()
        {
            lock (globalComponents)
            {
                var component = globalComponents.OfType<T>().FirstOrDefault();
                if (component == null)
                {
                    component = new T();
                    globalComponents.Add(component);
                    component.Create();
                }
                return component;
            }
        }

        public static Task RunTask(Action action)
        {
            return Task.Run(() =>
            {
                if (threadGeneration != worldGeneration)
                {
                    threadGeneration = worldGeneration;
                    ThreadInit?.Invoke();
                }
                action();
            });
        }

        /// <summary>
        /// Runs one frame: posted work, then starts the components that have not started (global
        /// ones first), then the physics update and the post update of every component.
        /// </summary>
        public static void Step(float seconds)
        {
            context.RunPosted();
            DeltaTime = new TimeStep { Seconds = seconds };

            var components = AllComponents();
            var starting = components.Where(component => !component.Started).ToList();
            foreach (var component in starting)
            {
                component.Started = true;
                component.OnStart();
            }
            foreach (var component in starting)
            {
                component.OnPostStart();
            }
            foreach (var component in components)
            {
                component.OnPhysicsUpdate();
            }
            foreach (var component in components)
            {
                component.OnPostUpdate();
            }
        }

        /// <summary>
        /// Stops and destroys every component of the object and its children, then detaches it.
        /// </summary>
        public static void Destroy(GameObject gameObject)
        {
            DestroyComponents(gameObject.ComponentsInHierarchy());
            gameObject.Detach();
        }

        /// <summary>
        /// Destroys the scene, then the global components, then runs the work they posted, and
        /// leaves an empty world.
        /// </summary>
        public static void Shutdown()
        {
            foreach (var child in Root.Children.ToList())
            {
                Destroy(child);
            }
            List<Component> globals;
            lock (globalComponents)
            {
                globals = globalComponents.ToList();
                globalComponents.Clear();
            }
            DestroyComponents(globals);
            context.RunPosted();
            Root = new GameObject("Root", null);
            worldGeneration++;
        }

        static List<Component> AllComponents()
        {
            lock (globalComponents)
            {
                return globalComponents.Concat(Root.ComponentsInHierarchy()).ToList();
            }
        }

        static void DestroyComponents(IEnumerable<Component> components)
        {
            foreach (var component in components)
            {
                if (component.Started)
                {
                    component.OnStop();
                }
                component.Destroy();
                (component as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Post queues work for the start of the next frame; Send runs it at once.
        /// </summary>
        class WorldContext : SynchronizationContext
        {
            readonly ConcurrentQueue<Tuple<SendOrPostCallback, object>> posted = new ConcurrentQueue<Tuple<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                posted.Enqueue(Tuple.Create(callback, state));
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                callback(state);
            }

            public void RunPosted()
            {
                while (posted.TryDequeue(out var work))
                {
                    work.Item1(work.Item2);
                }
            }
        }
    }
}
