// Stand-in for the Prime31 plugins' AbstractManager: base of the event managers, kept as children of one shared "prime31" object.
using System;
using UnityEngine;

namespace Prime31
{
	/// <summary>
	/// Base of the plugins' event manager components. Each manager lives on its own child of the
	/// shared "prime31" object, which survives scene loads.
	/// </summary>
	public class AbstractManager : MonoBehaviour
	{
		private static GameObject prime31ManagerGameObject;

		/// <summary>
		/// The shared "prime31" object, created on first use (and again if it was destroyed).
		/// </summary>
		public static GameObject getPrime31ManagerGameObject()
		{
			if (prime31ManagerGameObject)
			{
				return prime31ManagerGameObject;
			}
			prime31ManagerGameObject = GameObject.Find("prime31");
			if (!prime31ManagerGameObject)
			{
				prime31ManagerGameObject = new GameObject("prime31");
				DontDestroyOnLoad(prime31ManagerGameObject);
			}
			return prime31ManagerGameObject;
		}

		/// <summary>
		/// Adds a child of the shared object, named after the manager type, that carries a manager of
		/// that type. Does nothing when such a manager already exists.
		/// </summary>
		public static void initialize(Type type)
		{
			if (type == null || !typeof(AbstractManager).IsAssignableFrom(type))
			{
				throw new ArgumentException("initialize needs a type derived from AbstractManager");
			}
			GameObject root = getPrime31ManagerGameObject();
			if (root.GetComponentInChildren(type, true) != null)
			{
				return;
			}
			GameObject managerObject = new GameObject(type.Name);
			managerObject.transform.SetParent(root.transform);
			managerObject.AddComponent(type);
		}
	}
}
