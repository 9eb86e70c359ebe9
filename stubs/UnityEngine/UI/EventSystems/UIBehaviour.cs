// Stand-in for the Unity engine's UIBehaviour: the MonoBehaviour base of UI components, with overridable lifecycle messages.
namespace UnityEngine.EventSystems
{
	/// <summary>
	/// Base of UI components. Its lifecycle messages are protected virtual so subclasses override them.
	/// </summary>
	public abstract class UIBehaviour : MonoBehaviour
	{
		/// <summary>Called when the component is created.</summary>
		protected virtual void Awake()
		{
		}

		/// <summary>Called when the component becomes enabled and active.</summary>
		protected virtual void OnEnable()
		{
		}

		/// <summary>Called before the first Update.</summary>
		protected virtual void Start()
		{
		}

		/// <summary>Called when the component becomes disabled or inactive.</summary>
		protected virtual void OnDisable()
		{
		}

		/// <summary>Called when the component is destroyed.</summary>
		protected virtual void OnDestroy()
		{
		}

		/// <summary>True when the component is enabled on an active object.</summary>
		public virtual bool IsActive()
		{
			return isActiveAndEnabled;
		}

		/// <summary>True once the component has been destroyed.</summary>
		public bool IsDestroyed()
		{
			return this == null;
		}

		/// <summary>Called when the RectTransform's size changes.</summary>
		protected virtual void OnRectTransformDimensionsChange()
		{
		}

		/// <summary>Called before the parent changes.</summary>
		protected virtual void OnBeforeTransformParentChanged()
		{
		}

		/// <summary>Called after the parent changed.</summary>
		protected virtual void OnTransformParentChanged()
		{
		}

		/// <summary>Called after animation changed properties.</summary>
		protected virtual void OnDidApplyAnimationProperties()
		{
		}

		/// <summary>Called when a parent CanvasGroup changed.</summary>
		protected virtual void OnCanvasGroupChanged()
		{
		}

		/// <summary>Called when the parent Canvas changed.</summary>
		protected virtual void OnCanvasHierarchyChanged()
		{
		}
	}
}
