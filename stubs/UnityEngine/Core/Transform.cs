// Stand-in for the Unity engine's Transform: position, rotation and scale in a parent-child tree, with real local/world maths and lookups by name or path.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Position, rotation and scale of a GameObject, and its place in the tree.
	/// </summary>
	public class Transform : Component, IEnumerable
	{
		internal Transform parentTransform;
		internal readonly List<Transform> children = new List<Transform>();
		Vector3 localPos = Vector3.zero;
		Quaternion localRot = Quaternion.identity;
		Vector3 localScl = Vector3.one;

		/// <summary>Created by GameObject only.</summary>
		internal Transform()
		{
		}

		/// <summary>Set when the transform changes (plain flag).</summary>
		public bool hasChanged { get; set; }

		#region Local and world placement

		/// <summary>Position relative to the parent.</summary>
		public Vector3 localPosition
		{
			get { return localPos; }
			set { localPos = value; hasChanged = true; }
		}

		/// <summary>Rotation relative to the parent.</summary>
		public Quaternion localRotation
		{
			get { return localRot; }
			set { localRot = value; hasChanged = true; }
		}

		/// <summary>Scale relative to the parent.</summary>
		public Vector3 localScale
		{
			get { return localScl; }
			set { localScl = value; hasChanged = true; }
		}

		/// <summary>World position.</summary>
		public Vector3 position
		{
			get { return parentTransform != null ? parentTransform.TransformPoint(localPos) : localPos; }
			set { localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value; }
		}

		/// <summary>World rotation.</summary>
		public Quaternion rotation
		{
			get { return parentTransform != null ? parentTransform.rotation * localRot : localRot; }
			set { localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value; }
		}

		/// <summary>World rotation as Euler angles in degrees.</summary>
		public Vector3 eulerAngles
		{
			get { return rotation.eulerAngles; }
			set { rotation = Quaternion.Euler(value); }
		}

		/// <summary>Local rotation as Euler angles in degrees.</summary>
		public Vector3 localEulerAngles
		{
			get { return localRot.eulerAngles; }
			set { localRotation = Quaternion.Euler(value); }
		}

		/// <summary>Approximate world scale (product of the local scales up the tree).</summary>
		public Vector3 lossyScale
		{
			get { return parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScl) : localScl; }
		}

		/// <summary>World forward (blue) axis.</summary>
		public Vector3 forward
		{
			get { return rotation * Vector3.forward; }
			set { rotation = Quaternion.LookRotation(value); }
		}

		/// <summary>World right (red) axis.</summary>
		public Vector3 right
		{
			get { return rotation * Vector3.right; }
			set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
		}

		/// <summary>Local point to world space.</summary>
		public Vector3 TransformPoint(Vector3 point)
		{
			Vector3 p = localPos + localRot * Vector3.Scale(localScl, point);
			return parentTransform != null ? parentTransform.TransformPoint(p) : p;
		}

		/// <summary>World point to local space.</summary>
		public Vector3 InverseTransformPoint(Vector3 point)
		{
			Vector3 p = parentTransform != null ? parentTransform.InverseTransformPoint(point) : point;
			p = Quaternion.Inverse(localRot) * (p - localPos);
			return new Vector3(Divide(p.x, localScl.x), Divide(p.y, localScl.y), Divide(p.z, localScl.z));
		}

		/// <summary>Local direction to world space (rotation only).</summary>
		public Vector3 TransformDirection(Vector3 direction)
		{
			return rotation * direction;
		}

		/// <summary>World direction to local space (rotation only).</summary>
		public Vector3 InverseTransformDirection(Vector3 direction)
		{
			return Quaternion.Inverse(rotation) * direction;
		}

		static float Divide(float a, float b)
		{
			return b == 0f ? 0f : a / b;
		}

		/// <summary>Rotates so that forward points at the target.</summary>
		public void LookAt(Transform target)
		{
			LookAt(target.position, Vector3.up);
		}

		/// <summary>Rotates so that forward points at a world position.</summary>
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 dir = worldPosition - position;
			if (dir.sqrMagnitude > 0f)
			{
				rotation = Quaternion.LookRotation(dir, worldUp);
			}
		}

		/// <summary>Moves by a translation in local axes.</summary>
		public void Translate(Vector3 translation)
		{
			Translate(translation, Space.Self);
		}

		/// <summary>Moves by a translation in local or world axes.</summary>
		public void Translate(Vector3 translation, Space relativeTo)
		{
			position = relativeTo == Space.World ? position + translation : position + TransformDirection(translation);
		}

		/// <summary>Rotates by Euler angles in local or world axes.</summary>
		public void Rotate(Vector3 eulers, Space relativeTo)
		{
			Quaternion q = Quaternion.Euler(eulers);
			if (relativeTo == Space.Self)
			{
				localRotation = localRot * q;
			}
			else
			{
				rotation = q * rotation;
			}
		}

		/// <summary>Rotates by Euler angles in local axes.</summary>
		public void Rotate(float xAngle, float yAngle, float zAngle)
		{
			Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
		}

		#endregion

		#region Tree

		/// <summary>Parent transform; setting it keeps the world placement.</summary>
		public Transform parent
		{
			get { return parentTransform; }
			set { SetParent(value, true); }
		}

		/// <summary>Sets the parent, keeping the world placement.</summary>
		public void SetParent(Transform parent)
		{
			SetParent(parent, true);
		}

		/// <summary>Sets the parent; with worldPositionStays the world placement is kept, otherwise the local values are.</summary>
		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (parent == parentTransform)
			{
				return;
			}
			if (parent != null && parent.IsChildOf(this))
			{
				Debug.LogError("SetParent: cannot make an object a child of its own descendant");
				return;
			}
			bool wasActive = owner.activeInHierarchy;
			Vector3 worldPos = position;
			Quaternion worldRot = rotation;
			Vector3 worldScale = lossyScale;
			if (parentTransform != null)
			{
				parentTransform.children.Remove(this);
			}
			parentTransform = ReferenceEquals(parent, null) || parent.destroyed ? null : parent;
			if (parentTransform != null)
			{
				parentTransform.children.Add(this);
			}
			if (worldPositionStays)
			{
				localRot = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * worldRot : worldRot;
				Vector3 ps = parentTransform != null ? parentTransform.lossyScale : Vector3.one;
				localScl = new Vector3(Divide(worldScale.x, ps.x), Divide(worldScale.y, ps.y), Divide(worldScale.z, ps.z));
				localPos = parentTransform != null ? parentTransform.InverseTransformPoint(worldPos) : worldPos;
			}
			hasChanged = true;
			OnParentChanged();
			bool nowActive = owner.activeInHierarchy;
			if (wasActive != nowActive)
			{
				EngineHost.OnHierarchyActiveChanged(owner, nowActive);
			}
		}

		/// <summary>Hook for RectTransform when the parent changes.</summary>
		internal virtual void OnParentChanged()
		{
		}

		/// <summary>Topmost transform of the tree.</summary>
		public Transform root
		{
			get
			{
				Transform t = this;
				while (t.parentTransform != null)
				{
					t = t.parentTransform;
				}
				return t;
			}
		}

		/// <summary>Number of children.</summary>
		public int childCount
		{
			get { return children.Count; }
		}

		/// <summary>Old name of childCount.</summary>
		public int GetChildCount()
		{
			return children.Count;
		}

		/// <summary>Child by index.</summary>
		public Transform GetChild(int index)
		{
			if (index < 0 || index >= children.Count)
			{
				throw new UnityException("Transform child out of bounds");
			}
			return children[index];
		}

		/// <summary>Finds a descendant by name or by a path such as "a/b/c" (inactive ones included).</summary>
		public Transform Find(string name)
		{
			if (name == null)
			{
				return null;
			}
			if (name.Length == 0)
			{
				return this;
			}
			Transform current = this;
			foreach (string part in name.Split('/'))
			{
				if (part.Length == 0)
				{
					continue;
				}
				if (part == "..")
				{
					current = current.parentTransform;
					if (current == null)
					{
						return null;
					}
					continue;
				}
				Transform next = null;
				foreach (Transform child in current.children)
				{
					if (!child.destroyed && child.owner.name == part)
					{
						next = child;
						break;
					}
				}
				if (next == null)
				{
					return null;
				}
				current = next;
			}
			return current;
		}

		/// <summary>Old name of Find.</summary>
		public Transform FindChild(string name)
		{
			return Find(name);
		}

		/// <summary>True when this transform is the parent or one of its descendants.</summary>
		public bool IsChildOf(Transform parent)
		{
			for (Transform t = this; t != null; t = t.parentTransform)
			{
				if (ReferenceEquals(t, parent))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>Moves to an index among the parent's children.</summary>
		public void SetSiblingIndex(int index)
		{
			if (parentTransform == null)
			{
				return;
			}
			List<Transform> list = parentTransform.children;
			list.Remove(this);
			if (index < 0)
			{
				index = 0;
			}
			if (index > list.Count)
			{
				index = list.Count;
			}
			list.Insert(index, this);
		}

		/// <summary>Moves to the start of the parent's children.</summary>
		public void SetAsFirstSibling()
		{
			SetSiblingIndex(0);
		}

		/// <summary>Moves to the end of the parent's children.</summary>
		public void SetAsLastSibling()
		{
			SetSiblingIndex(int.MaxValue);
		}

		/// <summary>Enumerates the direct children.</summary>
		public IEnumerator GetEnumerator()
		{
			return children.ToArray().GetEnumerator();
		}

		internal virtual void CopyPoseFrom(Transform other)
		{
			localPos = other.localPos;
			localRot = other.localRot;
			localScl = other.localScl;
		}

		internal void CopyStateFrom(Transform other)
		{
			CopyPoseFrom(other);
			parentTransform = other.parentTransform;
			if (parentTransform != null)
			{
				int i = parentTransform.children.IndexOf(other);
				if (i >= 0)
				{
					parentTransform.children[i] = this;
				}
			}
			children.AddRange(other.children);
			foreach (Transform child in children)
			{
				child.parentTransform = this;
			}
			other.children.Clear();
		}

		#endregion
	}

	/// <summary>
	/// Coordinate space for Translate and Rotate.
	/// </summary>
	public enum Space
	{
		World = 0,
		Self = 1
	}

	/// <summary>
	/// Exception thrown by engine calls.
	/// </summary>
	public class UnityException : System.Exception
	{
		/// <summary>Creates the exception.</summary>
		public UnityException()
		{
		}

		/// <summary>Creates the exception with a message.</summary>
		public UnityException(string message) : base(message)
		{
		}
	}
}
