/*
 * Abstract base for animator components driven by Morpheme. On creation it fetches the sibling
 * MorphemeComponent and calls InitNodeId, so a subclass can use Morpheme there. Subclasses supply
 * the animation index and tag tables, network setup and clip ratio.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Ixtarex.Templates;

namespace Ixtarex.Engine
{
	[Component("Animation/Morpheme Character Animator", true)]
	public abstract class MorphemeCharacterAnimatorComponent : Component
	{
        [TemplateIgnore]
        public MorphemeComponent Morpheme { get; private set; }

		protected GameObject dummy = null;
		public string DummyPath { get; set; }
		
		[Browsable(false), TemplateIgnore]
		public GameObject Dummy {
			get {
				// Searches from the world root only while no object is cached; a failed search
				// leaves it null and retries on the next access.
				dummy = dummy ?? (DummyPath != null ? World.Root.FindObject(DummyPath) : null);
				return dummy;
			}
		}

        #region Animation index/tag
        public abstract Dictionary<int, string> AnimIndexToTagTable { get; }
		[Browsable(false), TemplateIgnore]
		public abstract Dictionary<string, int> AnimIndex_Values { get; }

		public virtual int AnimIndex { get; set; }
        #endregion

        protected override void OnCreate()
        {
            base.OnCreate();
            Morpheme = GetComponent<MorphemeComponent>();
            this.InitNodeId();
        }

        public abstract void InitNodeId();
        public abstract void InitNetworkSerialization();

        public abstract void SetClipRatio(float ratio);
    }
}
