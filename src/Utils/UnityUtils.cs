using UnityEngine;

namespace Princess.Utils
{
	/// <summary>
	/// Null-safe helpers for engine objects: finding and destroying game objects, layers, and the
	/// PrefabInfo of a world object.
	/// </summary>
	public static class UnityUtils
	{
		/// <summary>
		/// The first object named name in root's tree, root included, searched depth first and
		/// including inactive objects. A name with '/' is also tried as a path below root. Null
		/// when root is missing or nothing matches.
		/// </summary>
		public static GameObject FindGameObject(GameObject root, string name)
		{
			if (root == null || string.IsNullOrEmpty(name))
			{
				return null;
			}

			if (name.IndexOf('/') >= 0)
			{
				Transform byPath = root.transform.Find(name);
				if (byPath != null)
				{
					return byPath.gameObject;
				}
			}

			Transform found = FindRecursive(root.transform, name);
			return (found != null) ? found.gameObject : null;
		}

		private static Transform FindRecursive(Transform xform, string name)
		{
			if (xform.name == name)
			{
				return xform;
			}

			for (int i = 0, count = xform.childCount; i < count; ++i)
			{
				Transform found = FindRecursive(xform.GetChild(i), name);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// Destroys the object (at the end of the frame, as Object.Destroy does); a missing or
		/// already destroyed object is ignored.
		/// </summary>
		public static void DestroyGameObject(GameObject gameObject)
		{
			if (gameObject == null)
			{
				return;
			}
			Object.Destroy(gameObject);
		}

		/// <summary>
		/// Destroys any engine object (a mesh, a pooled object...); a missing or already destroyed
		/// one is ignored.
		/// </summary>
		public static void DestroyObject(Object obj)
		{
			if (obj == null)
			{
				return;
			}
			Object.Destroy(obj);
		}

		/// <summary>
		/// The PrefabInfo on root, added when it has none; null for no root. An added one is filled
		/// from root's own tree (UpdateFromSelf) when root has the "Xform" child that needs, and is
		/// left empty otherwise.
		/// </summary>
		public static PrefabInfo GetOrCreatePrefabInfo(GameObject root)
		{
			if (root == null)
			{
				return null;
			}

			PrefabInfo info = root.GetComponent<PrefabInfo>();
			if (info == null)
			{
				info = root.AddComponent<PrefabInfo>();
				if (root.transform.FindChild("Xform") != null)
				{
					info.UpdateFromSelf();
				}
			}
			return info;
		}

		/// <summary>
		/// Puts root and every object below it on layer.
		/// </summary>
		public static void SetLayerRecursively(GameObject root, int layer)
		{
			if (root == null)
			{
				return;
			}

			root.layer = layer;
			Transform xform = root.transform;
			for (int i = 0, count = xform.childCount; i < count; ++i)
			{
				SetLayerRecursively(xform.GetChild(i).gameObject, layer);
			}
		}
	}
}
