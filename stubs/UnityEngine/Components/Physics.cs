// Stand-in for the Unity engine's colliders and ray casts: box and sphere shapes placed by their transforms, and real ray-versus-shape tests over the enabled colliders of active objects (no simulation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Whether ray casts hit trigger colliders.
	/// </summary>
	public enum QueryTriggerInteraction
	{
		UseGlobal = 0,
		Ignore = 1,
		Collide = 2
	}

	/// <summary>
	/// Base of the collider shapes: the enabled and trigger flags, world bounds and a ray test.
	/// </summary>
	public class Collider : Component
	{
		/// <summary>Whether the collider takes part in ray casts.</summary>
		public bool enabled = true;

		/// <summary>Whether the collider is a trigger (ray casts still hit it unless told otherwise).</summary>
		public bool isTrigger;

		/// <summary>World-space bounding box of the shape.</summary>
		public virtual Bounds bounds
		{
			get
			{
				Vector3 p = transform != null ? transform.position : Vector3.zero;
				return new Bounds(p, Vector3.zero);
			}
		}

		/// <summary>Ray test in world space (direction normalised): the distance to the entry point and the surface normal there.
		/// A ray starting inside the shape does not hit it.</summary>
		internal virtual bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
		{
			distance = 0f;
			normal = Vector3.zero;
			return false;
		}
	}

	/// <summary>
	/// A box collider: size and center in the object's local space.
	/// </summary>
	public class BoxCollider : Collider
	{
		/// <summary>Size of the box in local units.</summary>
		public Vector3 size = new Vector3(1f, 1f, 1f);

		/// <summary>Centre of the box in local space.</summary>
		public Vector3 center;

		/// <summary>World bounds of the eight corners.</summary>
		public override Bounds bounds
		{
			get
			{
				Transform t = transform;
				Vector3 half = size * 0.5f;
				Bounds b = new Bounds(t.TransformPoint(center - half), Vector3.zero);
				for (int i = 1; i < 8; i++)
				{
					Vector3 corner = center + new Vector3((i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z);
					b.Encapsulate(t.TransformPoint(corner));
				}
				return b;
			}
		}

		internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
		{
			distance = 0f;
			normal = Vector3.zero;
			Transform t = transform;
			// In local space the ray stays a line with the same parameter, so the entry parameter is the world distance.
			Vector3 o = t.InverseTransformPoint(origin);
			Vector3 d = t.InverseTransformPoint(origin + direction) - o;
			Vector3 half = size * 0.5f;
			Vector3 min = center - new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
			Vector3 max = center + new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
			float tEnter = float.NegativeInfinity;
			float tExit = float.PositiveInfinity;
			int enterAxis = -1;
			float enterSign = 0f;
			for (int axis = 0; axis < 3; axis++)
			{
				float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
				float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
				float mn = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
				float mx = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
				if (Math.Abs(da) < 1e-12f)
				{
					if (oa < mn || oa > mx)
					{
						return false;
					}
					continue;
				}
				float t1 = (mn - oa) / da;
				float t2 = (mx - oa) / da;
				float sign = -1f;
				if (t1 > t2)
				{
					float tmp = t1;
					t1 = t2;
					t2 = tmp;
					sign = 1f;
				}
				if (t1 > tEnter)
				{
					tEnter = t1;
					enterAxis = axis;
					enterSign = sign;
				}
				if (t2 < tExit)
				{
					tExit = t2;
				}
				if (tEnter > tExit)
				{
					return false;
				}
			}
			if (enterAxis < 0 || tEnter < 0f || tExit < 0f)
			{
				return false;
			}
			distance = tEnter;
			Vector3 localNormal = new Vector3(enterAxis == 0 ? enterSign : 0f, enterAxis == 1 ? enterSign : 0f, enterAxis == 2 ? enterSign : 0f);
			Vector3 scale = t.lossyScale;
			// Normals go through the inverse transpose: divide by the scale before rotating.
			Vector3 n = new Vector3(localNormal.x / NonZero(scale.x), localNormal.y / NonZero(scale.y), localNormal.z / NonZero(scale.z));
			normal = (t.rotation * n).normalized;
			return true;
		}

		static float NonZero(float v)
		{
			return Math.Abs(v) < 1e-12f ? 1e-12f : v;
		}
	}

	/// <summary>
	/// A sphere collider: radius and center in the object's local space (the radius scales with the largest axis of the scale).
	/// </summary>
	public class SphereCollider : Collider
	{
		/// <summary>Radius in local units.</summary>
		public float radius = 0.5f;

		/// <summary>Centre in local space.</summary>
		public Vector3 center;

		Vector3 WorldCenter
		{
			get { return transform.TransformPoint(center); }
		}

		float WorldRadius
		{
			get
			{
				Vector3 s = transform.lossyScale;
				return Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
			}
		}

		/// <summary>World bounds of the sphere.</summary>
		public override Bounds bounds
		{
			get
			{
				float r = WorldRadius;
				return new Bounds(WorldCenter, new Vector3(2f * r, 2f * r, 2f * r));
			}
		}

		internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
		{
			distance = 0f;
			normal = Vector3.zero;
			Vector3 c = WorldCenter;
			float r = WorldRadius;
			Vector3 oc = origin - c;
			float b = Vector3.Dot(oc, direction);
			float cc = Vector3.Dot(oc, oc) - r * r;
			if (cc < 0f)
			{
				return false;
			}
			float disc = b * b - cc;
			if (disc < 0f)
			{
				return false;
			}
			float t = -b - (float)Math.Sqrt(disc);
			if (t < 0f)
			{
				return false;
			}
			distance = t;
			normal = (origin + direction * t - c).normalized;
			return true;
		}
	}

	/// <summary>
	/// The result of a ray cast.
	/// </summary>
	public struct RaycastHit
	{
		Collider hitCollider;
		Vector3 hitPoint;
		Vector3 hitNormal;
		float hitDistance;

		internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
		{
			hitCollider = collider;
			hitPoint = point;
			hitNormal = normal;
			hitDistance = distance;
		}

		/// <summary>The collider hit.</summary>
		public Collider collider
		{
			get { return hitCollider; }
		}

		/// <summary>The transform of the collider hit.</summary>
		public Transform transform
		{
			get { return hitCollider != null ? hitCollider.transform : null; }
		}

		/// <summary>World point of the hit.</summary>
		public Vector3 point
		{
			get { return hitPoint; }
			set { hitPoint = value; }
		}

		/// <summary>Distance from the ray origin.</summary>
		public float distance
		{
			get { return hitDistance; }
			set { hitDistance = value; }
		}
	}

	/// <summary>
	/// Ray casts over the enabled colliders of active objects, nearest first. Layer masks test the GameObject's layer bit.
	/// </summary>
	public static class Physics
	{
		/// <summary>Whether ray casts hit triggers by default.</summary>
		public static bool queriesHitTriggers { get; set; } = true;

		/// <summary>The nearest hit of the ray within a distance on the mask's layers.</summary>
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			return Raycast(ray, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
		}

		/// <summary>The nearest hit of the ray within a distance on the mask's layers, with a trigger choice.</summary>
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
		{
			RaycastHit[] hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
			if (hits.Length == 0)
			{
				hitInfo = new RaycastHit();
				return false;
			}
			hitInfo = hits[0];
			return true;
		}

		/// <summary>Every hit of the ray within a distance on the mask's layers, nearest first.</summary>
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
		{
			return RaycastAll(ray, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
		}

		/// <summary>Every hit of the ray within a distance on the mask's layers, nearest first, with a trigger choice.</summary>
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
		{
			List<RaycastHit> hits = new List<RaycastHit>();
			Vector3 dir = ray.direction;
			if (dir.sqrMagnitude < 1e-20f)
			{
				return hits.ToArray();
			}
			dir = dir.normalized;
			bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
				|| (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
			foreach (Collider c in Object.FindObjectsOfType<Collider>())
			{
				if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy)
				{
					continue;
				}
				if (c.isTrigger && !hitTriggers)
				{
					continue;
				}
				int layer = c.gameObject.layer;
				if (layer < 0 || layer > 31 || (layerMask & (1 << layer)) == 0)
				{
					continue;
				}
				float distance;
				Vector3 normal;
				if (c.Intersect(ray.origin, dir, out distance, out normal) && distance <= maxDistance)
				{
					hits.Add(new RaycastHit(c, ray.origin + dir * distance, normal, distance));
				}
			}
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits.ToArray();
		}
	}
}
