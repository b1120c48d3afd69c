using System.Linq;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A piece of behaviour on a GameObject, or a global one owned by the World. The World calls
    /// the hooks: OnCreate when added, OnStart and OnPostStart on the next frame, OnPhysicsUpdate
    /// and OnPostUpdate every frame, OnStop and OnDestroy when destroyed.
    /// </summary>
    public abstract class Component
    {
        bool active = true;

        public GameObject GameObject { get; internal set; }

        public bool CanSave { get; set; } = true;

        internal bool Started { get; set; }

        public bool Active
        {
            get { return active; }
            set
            {
                if (active != value)
                {
                    active = value;
                    if (active)
                    {
                        OnActivate();
                    }
                    else
                    {
                        OnDeactivate();
                    }
                }
            }
        }

        public T GetComponent<T>() where T : class
        {
            return GameObject.Components.OfType<T>().FirstOrDefault();
        }

        internal void Create()
        {
            OnCreate();
        }

        internal void Destroy()
        {
            OnDestroy();
        }

        protected virtual void OnCreate()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnPostStart()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnPhysicsUpdate()
        {
        }

        public virtual void OnPostUpdate()
        {
        }

        public virtual void OnActivate()
        {
        }

        public virtual void OnDeactivate()
        {
        }
    }
}
