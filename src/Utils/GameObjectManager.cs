using System;
using System.Collections.Generic;
using Princess.Utils.Diagnostics;
using UnityEngine;

namespace Princess.Utils
{
	// Manages some GameObjects with different id's
	public class GameObjectManager : IDisposable
	{
		// Private Fields
		private PrefabPool pool;
		private GameObject parent;

		private Dictionary<int, GameObject> active = new Dictionary<int, GameObject>();

		// Constructor
		public GameObjectManager()
		{
			this.CreateActiveState = true;
			this.WorldPositionStays = true;
			this.MaxFreeCount = -1;
			this.MaxCount = -1;
		}

		// Constructor
		public GameObjectManager(UnityEngine.GameObject parent, UnityEngine.GameObject prefab)
		{
			this.CreateActiveState = true;
			this.parent = parent;
			this.pool = new PrefabPool(prefab);
			this.WorldPositionStays = true;
			this.MaxFreeCount = -1;
		}

		// How many active instances are kept track here.
		public int ActiveCount
		{
			get { return this.active.Count; }
		}

		// How many instances are waiting in the pool.
		public int InActiveCount
		{
			get { return this.pool.Count; }
		}

		/// <summary>
		/// Gets the total number of child objects.
		/// Counts both active and inactive.
		/// </summary>
		public int Count
		{
			get { return this.active.Count + this.pool.Count; }
		}

		// If true, then parent will retain the world position when reparented to active objects. Note this is only used when creating new instances.
		public bool WorldPositionStays{ get; set; }
		// Create sets each new instance active or not according to this bool.
		public bool CreateActiveState{ get; set; }

		public int MaxFreeCount
		{
			get { return this.pool.MaxFreeCount; }
			set { if (this.pool != null) this.pool.MaxFreeCount = value; }
		}
		/// <summary>
		/// The maximum number of game objects that this manager will allow to exist.
		/// This is NOT checked by the class, client authors must take responsibility to check this value.
		/// -1 means no max.
		/// Shouldn't need to check the max when Releasing, only when Acquiring.
		/// </summary>
		/// <value>The max count.</value>
		public int MaxCount { get; set; }

		public GameObject Prefab
		{
			get { return this.pool.Prefab; }
		}

		// Returns an object with the new id.
		public GameObject Create(int id)
		{
			return this.Create(id, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
		}

		public GameObject Create(int id, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
		{
			GameObject instance = this.pool.Grab();
			instance.transform.position = position;
			instance.transform.rotation = rotation;
			
			// The object is parented after its position is set, so WorldPositionStays decides
			// whether that position is kept.
			instance.transform.SetParent(this.parent.transform, this.WorldPositionStays);
			// Dictionary.Add throws on a duplicate id, and by then the grabbed instance is already
			// parented but not tracked.
			this.active.Add(id, instance);
			instance.SetActive(this.CreateActiveState); // here the instance got its active state by the manager
			return instance;
		}

		// Returns an object with the matching id.
		public GameObject Get(int id)
		{
			GameObject result = null;
			this.active.TryGetValue(id, out result);
			return result;
		}

		public void Release(int id)
		{
			GameObject go = null;
			this.active.TryGetValue(id, out go);
			if (go != null)
			{
				this.pool.Release(go);
			}
			// The id is removed even if no object was found, so releasing an unknown id does
			// nothing.
			this.active.Remove(id);
		}

		public void DeactivateAll()
		{
			foreach (KeyValuePair<int, GameObject> kvp in this.active)
			{
				this.pool.Release(kvp.Value);
			}
			this.active.Clear();
		}

		// If you want to destroy the objects from the pools free list. Note: It might be better to re-init the pools, if you wanna reuse them later.
		public void DestroyInactive(int numRemaining=0)
		{
			this.pool.DestroyFree(numRemaining);
		}

		// Trashes all, i.e. active and free entries.
		public void DestroyAll()
		{
			foreach (KeyValuePair<int, GameObject> kvp in this.active)
			{
				UnityUtils.DestroyObject(kvp.Value);
			}
			this.active.Clear();
			this.pool.DestroyFree(0);
		}

		// Implementing IDisposable.
		public void Dispose()
		{
			this.DestroyAll();
		}
	}
}
