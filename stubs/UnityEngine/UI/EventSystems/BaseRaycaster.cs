// Stand-in for the Unity engine's BaseRaycaster: the base of the components the event system raycasts through.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	/// <summary>
	/// A component that finds what lies under a pointer. Enabled raycasters register themselves
	/// with the event system.
	/// </summary>
	public abstract class BaseRaycaster : UIBehaviour
	{
		static readonly List<BaseRaycaster> raycasters = new List<BaseRaycaster>();

		internal static BaseRaycaster[] GetAll()
		{
			raycasters.RemoveAll(r => r == null);
			return raycasters.ToArray();
		}

		/// <summary>Adds the hits under the pointer to the list.</summary>
		public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

		/// <summary>The camera that sees the raycast targets (null for screen-overlay UI).</summary>
		public abstract Camera eventCamera { get; }

		/// <summary>Sort priority between raycasters; higher comes first.</summary>
		public virtual int sortOrderPriority
		{
			get { return int.MinValue; }
		}

		/// <inheritdoc/>
		protected override void OnEnable()
		{
			base.OnEnable();
			if (!raycasters.Contains(this))
			{
				raycasters.Add(this);
			}
		}

		/// <inheritdoc/>
		protected override void OnDisable()
		{
			raycasters.Remove(this);
			base.OnDisable();
		}

		/// <inheritdoc/>
		protected override void OnDestroy()
		{
			raycasters.Remove(this);
			base.OnDestroy();
		}
	}
}
