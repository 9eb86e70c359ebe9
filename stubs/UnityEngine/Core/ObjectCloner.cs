// Part of the Unity engine stand-in's Object.Instantiate: deep copy of a GameObject tree and its components, remapping references inside the copied tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
	/// <summary>
	/// Copies objects for Instantiate. Game scripts get their serialized fields copied (public or [SerializeField], not [NonSerialized], not delegates or dictionaries), as Unity does;
	/// stand-in engine components get all their fields copied. References to objects inside the copied tree point to the copies.
	/// </summary>
	internal static class ObjectCloner
	{
		static readonly object Skip = new object();
		static readonly Assembly EngineAssembly = typeof(Object).Assembly;

		internal static Object Clone(Object original, Transform parent, bool setPose, Vector3 position, Quaternion rotation, bool worldPositionStays)
		{
			if (ReferenceEquals(original, null) || original.destroyed)
			{
				throw new ArgumentException("The Object you want to instantiate is null.");
			}
			Component comp = original as Component;
			GameObject go = original as GameObject;
			if (comp != null)
			{
				go = comp.gameObject;
			}
			if (go == null)
			{
				return CloneAsset(original);
			}
			Dictionary<object, object> map = new Dictionary<object, object>(ReferenceComparer.Instance);
			List<GameObject> order = new List<GameObject>();
			GameObject root = CreateTree(go, map, order);
			root.name = go.name + "(Clone)";
			foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
			{
				Component src = pair.Key as Component;
				if (src != null && !(src is Transform))
				{
					CopyFields(src, pair.Value, map);
				}
			}
			Transform rt = root.transform;
			if (parent != null)
			{
				rt.parentTransform = parent;
				parent.children.Add(rt);
				if (setPose)
				{
					rt.position = position;
					rt.rotation = rotation;
				}
				else if (worldPositionStays)
				{
					rt.position = go.transform.position;
					rt.rotation = go.transform.rotation;
				}
			}
			else if (setPose)
			{
				rt.localPosition = position;
				rt.localRotation = rotation;
			}
			foreach (GameObject g in order)
			{
				if (g.isAsset || !g.activeInHierarchy)
				{
					continue;
				}
				foreach (Component c in g.components.ToArray())
				{
					MonoBehaviour mb = c as MonoBehaviour;
					if (mb != null && !mb.destroyed && g.activeInHierarchy)
					{
						EngineHost.Activate(mb);
					}
				}
			}
			if (comp != null)
			{
				return (Object)map[comp];
			}
			return root;
		}

		static GameObject CreateTree(GameObject src, Dictionary<object, object> map, List<GameObject> order)
		{
			GameObject dst = new GameObject(src.name);
			map[src] = dst;
			order.Add(dst);
			dst.activeSelfFlag = src.activeSelfFlag;
			dst.layer = src.layer;
			dst.tag = src.tag;
			if (src.transform is RectTransform && !(dst.transform is RectTransform))
			{
				dst.ReplaceTransform(new RectTransform());
			}
			dst.transform.CopyPoseFrom(src.transform);
			map[src.transform] = dst.transform;
			foreach (Component c in src.components)
			{
				if (c is Transform || c.destroyed)
				{
					continue;
				}
				Component copy = GameObject.CreateComponentInstance(c.GetType());
				dst.AttachComponent(copy);
				Behaviour b = c as Behaviour;
				if (b != null)
				{
					((Behaviour)copy).SetEnabledSilently(b.enabled);
				}
				map[c] = copy;
				MonoBehaviour mb = copy as MonoBehaviour;
				if (mb != null)
				{
					EngineHost.RegisterClonedBehaviour(mb);
				}
			}
			foreach (Transform child in src.transform.children)
			{
				if (child.destroyed)
				{
					continue;
				}
				GameObject childCopy = CreateTree(child.owner, map, order);
				childCopy.transform.parentTransform = dst.transform;
				dst.transform.children.Add(childCopy.transform);
			}
			return dst;
		}

		static Object CloneAsset(Object original)
		{
			Object copy = (Object)CreateInstance(original.GetType());
			Dictionary<object, object> map = new Dictionary<object, object>(ReferenceComparer.Instance);
			map[original] = copy;
			CopyFields(original, copy, map);
			copy.name = original.name + "(Clone)";
			return copy;
		}

		static object CreateInstance(Type type)
		{
			try
			{
				return Activator.CreateInstance(type, true);
			}
			catch (MissingMethodException)
			{
				object o = FormatterServices.GetUninitializedObject(type);
				Object uo = o as Object;
				if (!ReferenceEquals(uo, null))
				{
					uo.AssignNewId();
				}
				return o;
			}
		}

		static bool IsEngineBase(Type t)
		{
			return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(object);
		}

		static void CopyFields(object src, object dst, Dictionary<object, object> map)
		{
			for (Type t = src.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
			{
				bool engineType = t.Assembly == EngineAssembly;
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsDefined(typeof(NonSerializedAttribute), false))
					{
						continue;
					}
					if (!engineType && ((!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) || f.IsInitOnly))
					{
						continue;
					}
					object value = CopyValue(f.GetValue(src), map);
					if (!ReferenceEquals(value, Skip))
					{
						f.SetValue(dst, value);
					}
				}
			}
		}

		static object CopyValue(object value, Dictionary<object, object> map)
		{
			// A null value stays null in this stub, while Unity's serializer turns a null field
			// whose type is a [Serializable] class, an array or a List into a new empty instance
			// on instantiation.
			if (value == null)
			{
				return null;
			}
			Object uo = value as Object;
			if (!ReferenceEquals(uo, null))
			{
				object mapped;
				return map.TryGetValue(uo, out mapped) ? mapped : uo;
			}
			Type type = value.GetType();
			if (type.IsValueType || value is string || value is Type)
			{
				return value;
			}
			if (value is Delegate)
			{
				return Skip;
			}
			object done;
			// A plain object reached twice during one clone maps to a single copy here, so shared
			// references and cycles carry over to the copy; Unity's serializer copies
			// [Serializable] classes by value, giving each field its own instance and stopping at
			// a fixed nesting depth.
			if (map.TryGetValue(value, out done))
			{
				return done;
			}
			Array array = value as Array;
			if (array != null)
			{
				Type elem = type.GetElementType();
				if (typeof(Delegate).IsAssignableFrom(elem) || array.Rank != 1)
				{
					return Skip;
				}
				Array copy = Array.CreateInstance(elem, array.Length);
				map[value] = copy;
				for (int i = 0; i < array.Length; i++)
				{
					object v = CopyValue(array.GetValue(i), map);
					copy.SetValue(ReferenceEquals(v, Skip) ? null : v, i);
				}
				return copy;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				Type elem = type.GetGenericArguments()[0];
				if (typeof(Delegate).IsAssignableFrom(elem))
				{
					return Skip;
				}
				IList copy = (IList)Activator.CreateInstance(type);
				map[value] = copy;
				foreach (object item in (IList)value)
				{
					object v = CopyValue(item, map);
					copy.Add(ReferenceEquals(v, Skip) ? null : v);
				}
				return copy;
			}
			if (value is IEnumerable)
			{
				return Skip;
			}
			if (type.Assembly == EngineAssembly || type.IsDefined(typeof(SerializableAttribute), false))
			{
				object copy = CreateInstance(type);
				map[value] = copy;
				CopyFields(value, copy, map);
				return copy;
			}
			return Skip;
		}

		sealed class ReferenceComparer : IEqualityComparer<object>
		{
			public static readonly ReferenceComparer Instance = new ReferenceComparer();

			public new bool Equals(object x, object y)
			{
				return ReferenceEquals(x, y);
			}

			public int GetHashCode(object obj)
			{
				return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
			}
		}
	}
}
