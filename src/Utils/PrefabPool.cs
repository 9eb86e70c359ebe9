/*
 * Keeps inactive instances of one prefab for reuse. Grab pops a free instance or instantiates a
 * new one, and Release deactivates an instance and pushes it on the free stack. The stack is
 * trimmed to MaxFreeCount whenever the limit is set or an instance is released, and Dispose
 * destroys every free instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Princess.Utils
{
    public class PrefabPool : IDisposable
    {
        private GameObject prefab;
        private Stack<GameObject> free = new Stack<GameObject>();
        /// <summary>
        /// -1 means no limit, so nothing is trimmed.
        /// </summary>
        private int maxFree = -1;

        public PrefabPool(GameObject prefab)
        {
            MaxFreeCount = -1;
            this.prefab = prefab;
        }

        public int Count
        {
            get
            {
                return free.Count;
            }
        }

        public GameObject Prefab
        {
            get
            {
                return prefab;
            }
        }

        public int MaxFreeCount
        {
            get
            {
                return maxFree;
            }

            set
            {
                maxFree = value;
                PruneFree();
            }
        }

        public GameObject Grab()
        {
            GameObject instance = null;
            if(this.Count <= 0)
            {
                instance = GameObject.Instantiate(prefab);
            }
            else
            {
                // Popped instances are still inactive, so the caller has to activate them; new
                // instances take the prefab's own active state.
                instance = free.Pop();
            }

            return instance;
        }

        public void Release(GameObject obj)
        {
            obj.SetActive(false);
            free.Push(obj);
            PruneFree();
        }

        private void PruneFree()
        {
            // Trimming starts once the count reaches the limit and leaves exactly MaxFreeCount.
            // With a limit of 3, a fourth release destroys one instance; with a limit of 0, every
            // release destroys the instance.
            if(MaxFreeCount > -1 && free.Count >= MaxFreeCount)
            {
                DestroyFree(MaxFreeCount);
            }
        }

        public void DestroyFree(int numRemaining = 0)
        {
            // Destroys from the top of the stack, which holds the most recently released
            // instances.
            while(free.Count > numRemaining)
            {
                UnityUtils.DestroyObject(free.Pop());
            }
        }

        #region IDisposable implementation
        public void Dispose()
        {
            DestroyFree(0);
        }
        #endregion
    }
}
