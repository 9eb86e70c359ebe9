// Stand-in for the Unity engine's Object: name, instance id, Instantiate (deep copy), Destroy and the "destroyed equals null" comparison.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Base class of every engine object. A destroyed object compares equal to null.
	/// </summary>
	public class Object
	{
		static int nextInstanceId = 1;

		internal int instanceId;
		internal bool destroyed;
		string objectName;

		/// <summary>Creates an object with a fresh instance id.</summary>
		public Object()
		{
			instanceId = nextInstanceId++;
		}

		internal void AssignNewId()
		{
			instanceId = nextInstanceId++;
			destroyed = false;
		}

		/// <summary>The object's name (for a component, the name of its GameObject).</summary>
		public virtual string name
		{
			get { return objectName; }
			set { objectName = value; }
		}

		/// <summary>Unique id of this object for the run.</summary>
		public int GetInstanceID()
		{
			return instanceId;
		}

		/// <inheritdoc/>
		public override string ToString()
		{
			return (name ?? "") + " (" + GetType().FullName + ")";
		}

		/// <inheritdoc/>
		public override bool Equals(object other)
		{
			Object o = other as Object;
			if (o == null && other != null && !(other is Object))
			{
				return false;
			}
			return this == o;
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			return instanceId;
		}

		static bool IsNull(Object o)
		{
			return ReferenceEquals(o, null) || o.destroyed;
		}

		/// <summary>Equality that treats destroyed objects as null.</summary>
		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNull(a);
			bool bn = IsNull(b);
			if (an || bn)
			{
				return an && bn;
			}
			return ReferenceEquals(a, b);
		}

		/// <summary>Inequality that treats destroyed objects as null.</summary>
		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		/// <summary>True when the object exists and has not been destroyed.</summary>
		public static implicit operator bool(Object o)
		{
			return !IsNull(o);
		}

		#region Instantiate

		/// <summary>Deep copy of an object (a GameObject with its tree, or a component with its GameObject).</summary>
		public static Object Instantiate(Object original)
		{
			return ObjectCloner.Clone(original, null, false, Vector3.zero, Quaternion.identity, false);
		}

		/// <summary>Deep copy placed at a world position and rotation.</summary>
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return ObjectCloner.Clone(original, null, true, position, rotation, false);
		}

		/// <summary>Typed deep copy.</summary>
		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)Instantiate((Object)original);
		}

		/// <summary>Typed deep copy placed at a world position and rotation.</summary>
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			return (T)Instantiate((Object)original, position, rotation);
		}

		#endregion

		#region Destroy

		/// <summary>Destroys the object at the end of the current frame.</summary>
		public static void Destroy(Object obj)
		{
			Destroy(obj, 0f);
		}

		/// <summary>Destroys the object after a delay in game seconds (at the end of a frame).</summary>
		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj))
			{
				return;
			}
			EngineHost.ScheduleDestroy(obj, t);
		}

		/// <summary>Old name of Destroy.</summary>
		public static void DestroyObject(Object obj)
		{
			Destroy(obj, 0f);
		}

		/// <summary>Destroys the object now.</summary>
		public static void DestroyImmediate(Object obj)
		{
			if (IsNull(obj))
			{
				return;
			}
			EngineHost.DestroyNow(obj);
		}

		/// <summary>Keeps the object's root alive across SceneManager.LoadScene.</summary>
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject;
			if (go == null && target is Component)
			{
				go = ((Component)target).gameObject;
			}
			if (go != null)
			{
				go.transform.root.gameObject.dontDestroyOnLoad = true;
			}
		}

		/// <summary>Called when the object is destroyed; marks it as destroyed.</summary>
		internal virtual void MarkDestroyed()
		{
			destroyed = true;
		}

		#endregion

		#region Find

		/// <summary>First live scene object of a type (GameObject or component), or null.</summary>
		public static Object FindObjectOfType(Type type)
		{
			Object[] all = FindObjectsOfType(type);
			return all.Length > 0 ? all[0] : null;
		}

		/// <summary>First live scene object of a type, or null.</summary>
		public static T FindObjectOfType<T>() where T : Object
		{
			return (T)FindObjectOfType(typeof(T));
		}

		/// <summary>All live scene objects of a type that are active in the hierarchy.</summary>
		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> result = new List<Object>();
			foreach (GameObject go in EngineHost.SceneObjectsSnapshot())
			{
				if (!go.activeInHierarchy)
				{
					continue;
				}
				if (type.IsInstanceOfType(go))
				{
					result.Add(go);
				}
				foreach (Component c in go.components)
				{
					if (type.IsInstanceOfType(c) && !c.destroyed)
					{
						result.Add(c);
					}
				}
			}
			return result.ToArray();
		}

		/// <summary>All live scene objects of a type that are active in the hierarchy.</summary>
		public static T[] FindObjectsOfType<T>() where T : Object
		{
			Object[] all = FindObjectsOfType(typeof(T));
			T[] result = new T[all.Length];
			for (int i = 0; i < all.Length; i++)
			{
				result[i] = (T)all[i];
			}
			return result;
		}

		#endregion
	}
}
