// Stand-in for the Unity engine's GameObject: a named node of the scene tree holding components, with active flags, tags, lookups and messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// A node of the scene: a Transform plus other components.
	/// </summary>
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal Transform transformComponent;
		internal bool activeSelfFlag = true;
		internal bool isAsset;
		internal bool dontDestroyOnLoad;
		string tagValue = "Untagged";

		/// <summary>Creates an empty object named "New Game Object".</summary>
		public GameObject() : this("New Game Object")
		{
		}

		/// <summary>Creates an empty object with a name.</summary>
		public GameObject(string name) : this(name, null)
		{
		}

		/// <summary>Creates an object with a name and components of the given types.</summary>
		public GameObject(string name, params Type[] components)
		{
			base.name = name;
			isAsset = EngineHost.CreatingAssets;
			bool rect = false;
			if (components != null)
			{
				foreach (Type t in components)
				{
					if (t == typeof(RectTransform))
					{
						rect = true;
					}
				}
			}
			transformComponent = rect ? new RectTransform() : new Transform();
			transformComponent.owner = this;
			this.components.Add(transformComponent);
			EngineHost.RegisterGameObject(this);
			if (components != null)
			{
				foreach (Type t in components)
				{
					if (!typeof(Transform).IsAssignableFrom(t))
					{
						AddComponent(t);
					}
				}
			}
		}

		/// <summary>The Transform (or RectTransform) of this object.</summary>
		public Transform transform
		{
			get { return transformComponent; }
		}

		/// <summary>This object.</summary>
		public GameObject gameObject
		{
			get { return this; }
		}

		/// <summary>Layer index (plain state).</summary>
		public int layer { get; set; }

		/// <summary>Tag; "Untagged" by default.</summary>
		public string tag
		{
			get { return tagValue; }
			set { tagValue = string.IsNullOrEmpty(value) ? "Untagged" : value; }
		}

		/// <summary>True when the object has the tag.</summary>
		public bool CompareTag(string tag)
		{
			return tagValue == tag;
		}

		/// <summary>The object's own active flag.</summary>
		public bool activeSelf
		{
			get { return activeSelfFlag; }
		}

		/// <summary>True when this object and all its parents are active.</summary>
		public bool activeInHierarchy
		{
			get
			{
				Transform t = transformComponent;
				while (t != null)
				{
					if (!t.owner.activeSelfFlag)
					{
						return false;
					}
					t = t.parentTransform;
				}
				return true;
			}
		}

		/// <summary>Sets the active flag; sends Awake/OnEnable or OnDisable to the behaviours whose state changes.</summary>
		public void SetActive(bool value)
		{
			if (activeSelfFlag == value || destroyed)
			{
				return;
			}
			bool before = activeInHierarchy;
			activeSelfFlag = value;
			bool after = activeInHierarchy;
			if (before != after)
			{
				EngineHost.OnHierarchyActiveChanged(this, after);
			}
		}

		#region Components

		/// <summary>Adds a component of a type and returns it.</summary>
		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		/// <summary>Adds a component of a type and returns it (Awake and OnEnable run at once when active).</summary>
		public Component AddComponent(Type componentType)
		{
			if (componentType == null)
			{
				throw new ArgumentNullException("componentType");
			}
			if (typeof(Transform).IsAssignableFrom(componentType))
			{
				if (componentType == typeof(RectTransform) && !(transformComponent is RectTransform))
				{
					ReplaceTransform(new RectTransform());
				}
				return transformComponent;
			}
			if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
			{
				Debug.LogError("AddComponent: cannot add " + componentType.FullName);
				return null;
			}
			foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
			{
				foreach (Type needed in new Type[] { req.m_Type0, req.m_Type1, req.m_Type2 })
				{
					if (needed != null && GetComponent(needed) == null && !needed.IsAbstract)
					{
						AddComponent(needed);
					}
				}
			}
			Component c = CreateComponentInstance(componentType);
			AttachComponent(c);
			EngineHost.OnComponentAdded(c);
			return c;
		}

		internal static Component CreateComponentInstance(Type componentType)
		{
			try
			{
				return (Component)Activator.CreateInstance(componentType, true);
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException ?? e;
			}
		}

		internal void AttachComponent(Component c)
		{
			c.owner = this;
			components.Add(c);
		}

		internal void ReplaceTransform(Transform replacement)
		{
			Transform old = transformComponent;
			replacement.owner = this;
			replacement.CopyStateFrom(old);
			int index = components.IndexOf(old);
			components[index] = replacement;
			transformComponent = replacement;
			old.destroyed = true;
		}

		/// <summary>First component of a type (classes or interfaces), or null.</summary>
		public T GetComponent<T>()
		{
			foreach (Component c in components)
			{
				if (c is T && !c.destroyed)
				{
					return (T)(object)c;
				}
			}
			return default(T);
		}

		/// <summary>First component of a type, or null.</summary>
		public Component GetComponent(Type type)
		{
			foreach (Component c in components)
			{
				if (type.IsInstanceOfType(c) && !c.destroyed)
				{
					return c;
				}
			}
			return null;
		}

		/// <summary>All components of a type.</summary>
		public T[] GetComponents<T>()
		{
			List<T> list = new List<T>();
			GetComponents(list);
			return list.ToArray();
		}

		/// <summary>Fills a list with all components of a type.</summary>
		public void GetComponents<T>(List<T> results)
		{
			results.Clear();
			foreach (Component c in components)
			{
				if (c is T && !c.destroyed)
				{
					results.Add((T)(object)c);
				}
			}
		}

		/// <summary>First component of a type on this object or its active descendants (depth first).</summary>
		public T GetComponentInChildren<T>()
		{
			return GetComponentInChildren<T>(false);
		}

		/// <summary>First component of a type on this object or its descendants (depth first).</summary>
		public T GetComponentInChildren<T>(bool includeInactive)
		{
			Component c = GetComponentInChildren(typeof(T), includeInactive);
			return c == null ? default(T) : (T)(object)c;
		}

		/// <summary>First component of a type on this object or its descendants.</summary>
		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			List<Component> list = new List<Component>();
			CollectInChildren(type, includeInactive, list, true);
			return list.Count > 0 ? list[0] : null;
		}

		/// <summary>All components of a type on this object and its active descendants.</summary>
		public T[] GetComponentsInChildren<T>()
		{
			return GetComponentsInChildren<T>(false);
		}

		/// <summary>All components of a type on this object and its descendants.</summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			GetComponentsInChildren(includeInactive, list);
			return list.ToArray();
		}

		/// <summary>Fills a list with the components of a type on this object and its descendants.</summary>
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
		{
			results.Clear();
			List<Component> list = new List<Component>();
			CollectInChildren(typeof(T), includeInactive, list, false);
			foreach (Component c in list)
			{
				results.Add((T)(object)c);
			}
		}

		void CollectInChildren(Type type, bool includeInactive, List<Component> list, bool firstOnly)
		{
			if (!includeInactive && !activeInHierarchy)
			{
				return;
			}
			CollectRecursive(type, includeInactive, list, firstOnly);
		}

		bool CollectRecursive(Type type, bool includeInactive, List<Component> list, bool firstOnly)
		{
			if (!includeInactive && !activeSelfFlag)
			{
				return false;
			}
			foreach (Component c in components)
			{
				if (type.IsInstanceOfType(c) && !c.destroyed)
				{
					list.Add(c);
					if (firstOnly)
					{
						return true;
					}
				}
			}
			foreach (Transform child in transformComponent.children.ToArray())
			{
				if (child.owner.CollectRecursive(type, includeInactive, list, firstOnly))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>First component of a type on this object or its parents.</summary>
		public T GetComponentInParent<T>()
		{
			Component c = GetComponentInParent(typeof(T));
			return c == null ? default(T) : (T)(object)c;
		}

		/// <summary>First component of a type on this object or its parents.</summary>
		public Component GetComponentInParent(Type type)
		{
			for (Transform t = transformComponent; t != null; t = t.parentTransform)
			{
				Component c = t.owner.GetComponent(type);
				if (c != null)
				{
					return c;
				}
			}
			return null;
		}

		#endregion
		#region Messages

		/// <summary>Calls a method by name on every MonoBehaviour of this object.</summary>
		public void SendMessage(string methodName, object value)
		{
			SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
		}

		/// <summary>Calls a method by name on every MonoBehaviour of this object.</summary>
		public void SendMessage(string methodName, SendMessageOptions options)
		{
			SendMessage(methodName, EngineHost.NoArgument, options);
		}

		/// <summary>Calls a method by name on every MonoBehaviour of this object; with RequireReceiver a missing receiver is logged as an error.</summary>
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!activeInHierarchy || destroyed)
			{
				return;
			}
			bool received = false;
			foreach (Component c in components.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb != null && !mb.destroyed && EngineHost.InvokeWithArgument(mb, methodName, value))
				{
					received = true;
				}
			}
			if (!received && options == SendMessageOptions.RequireReceiver)
			{
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
			}
		}

		#endregion

		/// <summary>Finds an active scene object by name, or by a path such as "Root/Child".</summary>
		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			bool rootOnly = name.StartsWith("/");
			string path = rootOnly ? name.Substring(1) : name;
			int slash = path.IndexOf('/');
			string first = slash < 0 ? path : path.Substring(0, slash);
			string rest = slash < 0 ? null : path.Substring(slash + 1);
			foreach (GameObject go in EngineHost.SceneObjectsSnapshot())
			{
				if (go.destroyed || go.name != first || (rootOnly && go.transform.parent != null) || !go.activeInHierarchy)
				{
					continue;
				}
				if (rest == null)
				{
					return go;
				}
				Transform found = go.transform.Find(rest);
				if (found != null && found.gameObject.activeInHierarchy)
				{
					return found.gameObject;
				}
			}
			return null;
		}

		/// <summary>Creates a named object for a primitive shape (mesh components are added when the stand-in has them).</summary>
		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			GameObject go = new GameObject(type.ToString());
			foreach (string typeName in new string[] { "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer", type == PrimitiveType.Sphere ? "UnityEngine.SphereCollider" : type == PrimitiveType.Cube ? "UnityEngine.BoxCollider" : null })
			{
				if (typeName == null)
				{
					continue;
				}
				Type t = typeof(GameObject).Assembly.GetType(typeName);
				if (t != null && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract)
				{
					go.AddComponent(t);
				}
			}
			return go;
		}
	}

	/// <summary>
	/// Primitive shapes for GameObject.CreatePrimitive.
	/// </summary>
	public enum PrimitiveType
	{
		Sphere = 0,
		Capsule = 1,
		Cylinder = 2,
		Cube = 3,
		Plane = 4,
		Quad = 5
	}
}
