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
	}
}
