/*
 * Shows a count of badge objects on an entity's model. The direct children of a "Badges" node
 * under the model root are hidden, then ordered by the number after the first underscore in their
 * names. Only the first ActiveBadgeCount of them in that order are switched on. SetupBadges
 * rebuilds the list on attach and whenever UpdateBadgeGobData is called. SetActiveBadgeCount
 * clamps a request into 0..MaxBadgeCount before applying it.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Princess.Game.World.Module
{
    public class EntityBadgeModule : Princess.Utils.Module<Entity>
    {
        int activeBadgeCount = 0;

        List<GameObject> Badges = new List<GameObject>();


        #region Public Methods

        public override void Attach()
        {
            SetupBadges();
        }

        private void SetupBadges()
        {
            Transform modelRoot = Owner.ModelRoot;

            activeBadgeCount = 0; // reset the active badge count when models change
            Badges.Clear();

            if (modelRoot == null)
            {
                return;
            }

            Transform badgeRoot = modelRoot.transform.FindChild("Badges");
            if (badgeRoot == null)
            {
                return;
            }

            // SortedList orders children by their parsed index rather than by hierarchy order, so
            // "Badge_2" ranks after "Badge_1" wherever it sits. Add throws if two children share
            // an index.
            SortedList<int, GameObject> sortedList = new SortedList<int, GameObject>();
            
            for (int idx = 0; idx < badgeRoot.childCount; ++idx)
            {
                Transform child = badgeRoot.GetChild(idx);
                if (child == null)
                {
                    continue;
                }

                //first hide all potential badges
                child.gameObject.SetActive(false);

                // Children whose names have no underscore stay hidden but never become badges. A
                // second segment that is not an integer makes int.Parse throw.
                string[] nameSegments = child.name.Split('_');
                if (nameSegments.Length < 2)
                {
                    continue;
                }

                int index = int.Parse(nameSegments[1]);

                sortedList.Add(index, child.gameObject);
            }

            //now use this sorted list to set up the badges
            if (sortedList.Count > 0)
            {
                // When no child qualifies the list stays empty, so MaxBadgeCount reports zero.
                Badges = new List<GameObject>(sortedList.Values);
            }
        }

        public void UpdateBadgeGobData()
        {
            SetupBadges();
        }

        private void UpdateBadges()
        {
            for (int i = 0; i < MaxBadgeCount; ++i)
            {
                // Badge i is shown only when i is below the active count. With 4 badges and a
                // count of 2, indices 0 and 1 show and indices 2 and 3 hide.
                Badges[i].SetActive(i < ActiveBadgeCount);
            }
        }
        #endregion
        #region Properties

        /// <summary>
        /// Total number of badges available.
        /// </summary>
        public int MaxBadgeCount
        {
            get { return Badges.Count; }
        }

        /// <summary>
        /// Number of badges active.  This value cannot exceed MaxBadgeCount.
        /// </summary>
        public int ActiveBadgeCount
        {
            get { return activeBadgeCount; }
            set
            {
                // The setter itself does no clamping. SetActiveBadgeCount is the path that keeps
                // the value within 0..MaxBadgeCount.
                activeBadgeCount = value;
                UpdateBadges();
            }
        }
        #endregion

        #region Public methods

        public void SetActiveBadgeCount(int count)
        {

            // Example with 3 badges: a request of -1 becomes 0, and a request of 7 becomes 3.
            if (count < 0)
            {
                ActiveBadgeCount = 0;
            }
            else if (count > MaxBadgeCount)
            {
                ActiveBadgeCount = MaxBadgeCount;
            }
            else
            {
                ActiveBadgeCount = count;
            }

            UpdateBadges();
        }

        #endregion
    }
}
