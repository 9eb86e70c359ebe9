// Stand-in for the Unity engine's Component and Behaviour: a part attached to a GameObject, with lookups and the enabled flag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// A part attached to a GameObject.
	/// </summary>
	public class Component : Object
	{
		internal GameObject owner;

		/// <summary>The GameObject this component is attached to.</summary>
		public GameObject gameObject
		{
			get { return owner; }
		}

		/// <summary>The Transform of the GameObject.</summary>
		public Transform transform
		{
			get { return owner != null ? owner.transform : null; }
		}

		/// <summary>The name of the GameObject.</summary>
		public override string name
		{
			get { return owner != null ? owner.name : base.name; }
			set
			{
				if (owner != null)
				{
					owner.name = value;
				}
				else
				{
					base.name = value;
				}
			}
		}

		/// <summary>The tag of the GameObject.</summary>
		public string tag
		{
			get { return owner.tag; }
			set { owner.tag = value; }
		}

		/// <summary>True when the GameObject has the tag.</summary>
		public bool CompareTag(string tag)
		{
			return owner.CompareTag(tag);
		}

		/// <summary>Component of a type on the same GameObject.</summary>
		public T GetComponent<T>()
		{
			return owner.GetComponent<T>();
		}

		/// <summary>All components of a type on the same GameObject.</summary>
		public T[] GetComponents<T>()
		{
			return owner.GetComponents<T>();
		}

		/// <summary>First component of a type on this object or its active children.</summary>
		public T GetComponentInChildren<T>()
		{
			return owner.GetComponentInChildren<T>();
		}

		/// <summary>Components of a type on this object and its active children.</summary>
		public T[] GetComponentsInChildren<T>()
		{
			return owner.GetComponentsInChildren<T>();
		}

		/// <summary>First component of a type on this object or its parents.</summary>
		public T GetComponentInParent<T>()
		{
			return owner.GetComponentInParent<T>();
		}
	}

	/// <summary>
	/// A component that can be enabled and disabled.
	/// </summary>
	public class Behaviour : Component
	{
		bool enabledFlag = true;

		/// <summary>Enabled flag; switching it sends OnEnable/OnDisable when the GameObject is active.</summary>
		public bool enabled
		{
			get { return enabledFlag; }
			set
			{
				if (enabledFlag == value)
				{
					return;
				}
				enabledFlag = value;
				if (owner != null && !destroyed)
				{
					EngineHost.OnBehaviourEnabledChanged(this, value);
				}
			}
		}

		/// <summary>True when enabled and the GameObject is active in the hierarchy.</summary>
		public bool isActiveAndEnabled
		{
			get { return enabledFlag && owner != null && !destroyed && owner.activeInHierarchy; }
		}

		internal void SetEnabledSilently(bool value)
		{
			enabledFlag = value;
		}
	}

	/// <summary>
	/// Options for SendMessage.
	/// </summary>
	public enum SendMessageOptions
	{
		RequireReceiver = 0,
		DontRequireReceiver = 1
	}
}
