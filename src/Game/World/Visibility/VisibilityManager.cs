/*
 * Tracks a visibility record for each registered IVisibilityObject in a list indexed by the
 * object's VisibilityId, and reuses freed slots. Cull walks the active records and decides from
 * the distance to the aim point and the view bounds whether each should be visible. It also
 * refreshes info-attach screen positions and queues newly shown records in showSet, newly hidden
 * ones in unloadSet and info-attach changes in infoAttachChanged. UpdateObjects then applies these
 * queues: a budgeted number of shows, unloads only while TotalResourceImpact is at or above
 * MaxResourceImpact, then info-attach updates and the always-update list. Records are structs, so
 * every change must be stored back into the list.
 */
using System;
using System.Collections.Generic;
using Princess.Game.Cameras;
using Princess.Utils;
using UnityEngine;
using GUI = Princess.Utils.GUI;

namespace Princess.Game.World.Visibility
{
    public class VisibilityManager : IDebugGUI
    {
        // Private

        #region VisiblityData
        struct VisiblityData : IDebugGUI
        {
            string IDebugGUI.DisplayName
            {
                get { return "Visibility Data"; }
            }

            /// <summary>
            /// Center, Extents, Radius, InfoAttach and ResourceImpact are copies taken at AddObject
            /// and UpdateObject; Cull works from these copies, not from the live object.
            /// </summary>
            public Vector3 Center;
            public Vector3 Extents;
            public Vector3 InfoAttach;
            /// <summary>
            /// This is the screen position from the last calculation, compared in whole pixels to
            /// detect movement.
            /// </summary>
            public Vector3 InfoAttachScreenPosition;
            public float Radius;
            public float ResourceImpact;
            /// <summary>
            /// All bool properties below are bits in Flags, alongside ShouldUnload; because
            /// VisiblityData is a struct, changing a copy has no effect until it is stored back
            /// into visibilityData.
            /// </summary>
            public BitFlags Flags;
            public int InstanceId;
            /// <summary>
            /// Priority scales the show-queue key and decides whether a show uses up the per-call
            /// change budget.
            /// </summary>
            public int Priority;
            public IVisibilityObject Object;

            public bool UpdateInfoAttach
            {
                get { return Flags.IsSetInt(VisibilityBitFlags.UpdateInfoAttach); }
                set { Flags.SetValueInt(value, VisibilityBitFlags.UpdateInfoAttach); }
            }

            public bool Cull
            {
                get { return Flags.IsSetInt(VisibilityBitFlags.Cull); }
                set { Flags.SetValueInt(value, VisibilityBitFlags.Cull); }
            }

            public bool Visible
            {
                get { return Flags.IsSetInt(VisibilityBitFlags.Visible); }
                set { Flags.SetValueInt(value, VisibilityBitFlags.Visible); }
            }

            public bool UpdateInfoAttachPosition
            {
                get { return Flags.IsSetInt(VisibilityBitFlags.UpdateInfoAttachPosition); }
                set { Flags.SetValueInt(value, VisibilityBitFlags.UpdateInfoAttachPosition); }
            }

            public bool InfoAttachVisible
            {
                get { return Flags.IsSetInt(VisibilityBitFlags.InfoAttachVisible); }
                set { Flags.SetValueInt(value, VisibilityBitFlags.InfoAttachVisible); }
            }

            public bool InfoAttachChanged
            {
                get { return Flags.IsSetInt(VisibilityBitFlags.InfoAttachChanged); }
                set { Flags.SetValueInt(value, VisibilityBitFlags.InfoAttachChanged); }
            }

            public bool Active
            {
                get { return Flags.IsSetInt(VisibilityBitFlags.Active); }
                set { Flags.SetValueInt(value, VisibilityBitFlags.Active); }
            }

            public void DrawGUI()
            {
                GUI.DebugGUI.Space(10);
                GUI.DebugGUI.Label(Object.Uid);
                GUI.DebugGUI.ToggleField("  Visible", Visible);
                GUI.DebugGUI.Field("  Radius", Radius);
                GUI.DebugGUI.ToggleField("  Cull", Cull);
                GUI.DebugGUI.ToggleField("  UpdateInfoAttach", UpdateInfoAttach);
                GUI.DebugGUI.ToggleField("  InfoAttachVisible", InfoAttachVisible);
                GUI.DebugGUI.ToggleField("  InfoAttachChanged", InfoAttachChanged);
                GUI.DebugGUI.Field("  InstanceId", InstanceId);
                GUI.DebugGUI.Field("  Priority", Priority);
            }
        }
        #endregion
             
        #region VisibilityBitFlagsEx
        static class VisibilityBitFlags
        {
            /// <summary>
            /// Each flag is one bit of VisiblityData.Flags, and records start from None.
            /// </summary>
            public const int None = 0;

            public const int Active = 1 << 0;
            public const int Visible = 1 << 1;
            public const int Cull = 1 << 2;
            public const int UpdateInfoAttach = 1 << 3;
            public const int UpdateInfoAttachPosition = 1 << 4;
            public const int InfoAttachChanged = 1 << 5;
            public const int InfoAttachVisible = 1 << 6;
            
            /// <summary>
            /// ShouldUnload marks a record already waiting in unloadSet, so it is not queued twice.
            /// </summary>
            public const int ShouldLoad = 1 << 7;
            public const int ShouldUnload = 1 << 8;

            public const int Default = None;
        }
        #endregion

        // Public

        #region Public constants
        public const int UNINITIALIZED_VISIBILITY_ID = -1;
        #endregion
               
        #region IDebugGUI
        string IDebugGUI.DisplayName
        {
            get { return "Visibility"; }
        }
        #endregion

        #region Public Properties
        // We're going to try to target this as a budget.
        public float MaxResourceImpact = 70.0f;

        /// <summary>
        /// Counts records that are visible, or hidden but not yet unloaded; it is reset on every
        /// culling pass.
        /// </summary>
        public int VisibleCount;
        /// <summary>
        /// Number of show changes queued in showSet and not yet applied.
        /// </summary>
        public int VisibilityChangesCount { get { return showSet.Count; } }
        /// <summary>
        /// Sum of ResourceImpact over the records counted in VisibleCount; UpdateLoadUnloadSet
        /// lowers it as it unloads, and the next Cull recomputes it from zero.
        /// </summary>
        public float TotalResourceImpact { get; private set; }
        public int UnloadSetCount { get { return unloadSet.Count; } }
        #endregion
              
        #region Public Methods
        /// <summary>
        /// Reads the flag from the last culling pass; the entity must be registered, because its
        /// VisibilityId indexes the list.
        /// </summary>
        public bool IsInfoAttachOnScreen(IVisibilityObject entity)
        {
            return visibilityData[entity.VisibilityId].InfoAttachVisible;
        }

        public int AddObject(IVisibilityObject entity)
        {
            // An already registered entity is refused with -1, the same value as
            // UNINITIALIZED_VISIBILITY_ID.
            if (entity.VisibilityId != UNINITIALIZED_VISIBILITY_ID  )
            {
                return -1;
            }             

            int id = visibilityData.Count;

            // New records start active and hidden, so the first culling pass that finds the object
            // in view queues it for showing.
            var data = new VisiblityData {
                Active = true,
                Visible = false,
                InfoAttachVisible = false,
                InfoAttachChanged = true,
                UpdateInfoAttach = entity.UpdateInfoAttach,
                Center = entity.Center,
                Extents = entity.Extents,
                Radius = entity.Radius,
                InfoAttach = entity.InfoAttach,
                InstanceId =  entity.InstanceId,
                Cull = entity.VisibilityCullingEnabled,
                Priority = entity.Priority,
                Object = entity,
                ResourceImpact = entity.ResourceImpact
            };

            // Slots freed by RemoveObject are reused oldest first; otherwise the list grows and
            // the id is the new last index, so 5 records with none free gives id 5.
            if(AvailableSlots.Count > 0)
            {
                id = AvailableSlots.Dequeue();
                visibilityData[id] = data;
            }
            else
            {
                visibilityData.Add(data);
            }

            entity.VisibilityId = id;
            // Objects flagged this way are added whatever their visibility; UpdateObject later
            // keeps them only while visible.
            if(entity.AlwaysUpdateIndicator)
            {
                alwaysUpdate.Add(id);
            }
            return id;
        }

        public void UpdateOrAddObject(IVisibilityObject entity)
        {
            if (entity.VisibilityId == UNINITIALIZED_VISIBILITY_ID )
            {
                AddObject(entity);
            }
            else
            {
                UpdateObject(entity);
            }
        }


        /// <summary>
        /// Refreshes the cached copy from the entity, including its Visible state, which overrides
        /// what Cull last decided; Priority and InstanceId keep their registration values. An id
        /// past the end of the list makes the List indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public void UpdateObject(IVisibilityObject entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            if (entity.VisibilityId <= UNINITIALIZED_VISIBILITY_ID)
            {
                throw new ArgumentException(string.Format("Cannot remove invalid vis object: id: {0}", entity.VisibilityId));
            }

            var id = entity.VisibilityId;
            var data = visibilityData[id];
            data.Center = entity.Center;
            data.Extents = entity.Extents;
            data.Radius = entity.Radius;
            data.Visible = entity.Visible;
            data.InfoAttach = entity.InfoAttach;
            data.Cull = entity.VisibilityCullingEnabled;
            data.ResourceImpact = entity.ResourceImpact;
            data.UpdateInfoAttach = entity.UpdateInfoAttach;
            visibilityData[id] = data;

            // alwaysUpdate keeps one entry per id here: it is added when the entity asks for it
            // and is visible, and removed otherwise.
            if(entity.AlwaysUpdateIndicator && data.Visible)
            {
                if(!alwaysUpdate.Contains(id))
                {
                    alwaysUpdate.Add(id);
                }
            }
            else
            {
                alwaysUpdate.Remove(id);
            }
        }

        public void RemoveObject(int id)
        {
            // Ids of -1 or lower are rejected, and each id must be removed only once, because a
            // second call reads the Object that the first call set to null.
            if (id <= UNINITIALIZED_VISIBILITY_ID )
            {
                throw new ArgumentException(string.Format("Cannot remove invalid vis object: id: {0}", id));
            }

            var vo = visibilityData[id];
            vo.Active = false;
            // Resetting the entity's id lets it be registered again with AddObject.
            vo.Object.VisibilityId = UNINITIALIZED_VISIBILITY_ID ;
            vo.Object = null;
            visibilityData[id] = vo;
            // The record stays in the list as inactive, so other objects' ids don't shift; entries
            // for it in showSet, unloadSet and alwaysUpdate are skipped by their Active checks.
            AvailableSlots.Enqueue(id);
        }
             
        public void Cull(Vector3 aimPoint, ViewBounds viewBounds)
        {
            // With scene culling switched off, nothing is recomputed or queued and the counters
            // keep their last values.
            if (!Cheats.CullScene) 
            {
                return;
            }

            var camera = Service.Get<LocationCamera>();
            var worldCamera = camera != null ? camera.MainCamera : null;
            // The range margin is the larger of the aim point's distance to the view bounds'
            // minimum corner and the configured pad; 30 and 20 give 30, so an object of radius 5
            // stays in range up to 35 units from the aim point.
            var cameraPadDistance = (aimPoint - viewBounds.Min).magnitude;
            var cullDistance = Mathf.Max(cameraPadDistance, Cheats.CullUnloadPadDistance);
            VisibleCount = 0;
            ActiveCount = 0;
            TotalResourceImpact = 0;
            for (int i = 0; i < visibilityData.Count; ++i)
            {
                if (!visibilityData[i].Active)
                {
                    continue;
                }
                VisiblityData data = visibilityData[i];
                ActiveCount++; 

                var dir = aimPoint - data.Center;
                var distance = dir.magnitude;
                var shouldBeInRange = distance <= data.Radius + cullDistance;
                // A visible object stays visible while in range, even after leaving the view
                // bounds, and only falling out of range hides it; a hidden object must both be in
                // range and intersect the bounds.
                var shouldBeVisible = shouldBeInRange && (data.Visible || viewBounds.Intersects(data.Center, data.Radius));
                var visibilityChanged = shouldBeVisible != data.Visible;
                data.Visible = shouldBeVisible;

                bool previousInfoAttachVisible = data.InfoAttachVisible;
                Vector3 previousInfoAttachScreenPos = data.InfoAttachScreenPosition;
                // Without info-attach tracking or a camera, the indicator counts as off screen and
                // is reported changed only if it was on screen in the last pass.
                data.InfoAttachVisible = false;
                data.InfoAttachChanged = previousInfoAttachVisible != data.InfoAttachVisible;                
                if (data.UpdateInfoAttach && camera != null)
                {
                    // Uses the world point cached at AddObject or UpdateObject, not the object's
                    // live value.
                    data.InfoAttachScreenPosition = worldCamera.WorldToScreenPoint(data.InfoAttach);

                    // Positions are compared after truncation to whole pixels, so a move from x
                    // 100.2 to 100.8 is not a change; IsPointOnScreen is given a (25, 50) margin.
                    var screenPositionChanged = (int)data.InfoAttachScreenPosition.x != (int)previousInfoAttachScreenPos.x || (int)data.InfoAttachScreenPosition.y != (int)previousInfoAttachScreenPos.y;
                    data.InfoAttachVisible = LocationCamera.IsPointOnScreen(data.InfoAttachScreenPosition, new Vector2(25.0f, 50.0f), camera.MainCamera);
                    data.InfoAttachChanged = previousInfoAttachVisible != data.InfoAttachVisible || (data.InfoAttachVisible && screenPositionChanged);
                }

                if (visibilityChanged)
                {
                    // The show key is Priority squared times distance times 0.001, because
                    // distance is scaled here and multiplied by Priority again; priority 2 at 50
                    // units gives 0.2.
                    distance *= data.Priority;
                    if (data.Visible)
                    {
                        showSet.Add(new KeyValuePair<int, float>(i, data.Priority * distance * 0.001f));
                    }
                    else if (data.Flags.IsClearInt(VisibilityBitFlags.ShouldUnload))
                    {
                        data.Flags.SetInt(VisibilityBitFlags.ShouldUnload);
                        unloadSet.Enqueue(i);
                    }
                    visibilityData[i] = data;
                }
                else if (data.UpdateInfoAttach && data.InfoAttachChanged)
                {
                    infoAttachChanged.Add(i);
                    visibilityData[i] = data;                    
                }

                // Hidden records still waiting to unload count toward the budget, because their
                // objects are still shown.
                if (data.Visible || data.Flags.IsSetInt(VisibilityBitFlags.ShouldUnload))
                {
                    VisibleCount++;
                    TotalResourceImpact += data.ResourceImpact;
                }
            }
        }

        /// <summary>
        /// Recomputes the screen position of a visible record that tracks its info attach, and
        /// re-reads the object's world point unless useCachedPosition is set. The object is told,
        /// and the new position stored back, only when Cull flagged InfoAttachChanged.
        /// </summary>
        private void UpdateInfoAttach(LocationCamera camera, int id, bool useCachedPosition)
        {
            // If we become visible, or we were already visible, check for info attach changes.
            var data = visibilityData[id];
            if (data.Visible && data.UpdateInfoAttach)
            {
                var previousInfoAttachVisible = data.InfoAttachVisible;

                var previousScreenPos = data.InfoAttachScreenPosition;

                if(!useCachedPosition)
                {
                    data.InfoAttach = data.Object.InfoAttach;
                }
                data.InfoAttachScreenPosition = camera.WorldToScreenPoint(data.InfoAttach);

                if(data.InfoAttachChanged)
                {
                    visibilityData[id] = data;
                }
            }

            if(data.InfoAttachChanged)
            {
                data.Object.UpdateIndicatorVisibility(data.InfoAttachVisible, data.InfoAttach, data.InfoAttachScreenPosition);
            }
        }

        /// <summary>
        /// Applies the queues in order: up to changesAllowed counted shows, budget-driven unloads,
        /// info-attach changes, then the always-update list; only Cull fills the show, unload and
        /// info-attach queues.
        /// </summary>
        public void UpdateObjects(int changesAllowed = 1)
        {
            var camera = Service.Get<LocationCamera>();
            var changesRemaining = UpdateShowHideSet(camera, changesAllowed);
            UpdateLoadUnloadSet();
            UpdateInfoAttachedChangedSet(camera);
            UpdateAllwaysUpdateSet(camera);
        }

        private int UpdateShowHideSet(LocationCamera camera, int changesRemaining)
        {
            while (showSet.Count > 0 && changesRemaining > 0)
            {
                var kvp = showSet.Dequeue();
                var dataIndex = kvp.Key;
                var data = visibilityData[dataIndex];
                // Records removed since they were queued, or with culling disabled, are dropped
                // without using the budget.
                if (!data.Active || !data.Cull)
                {
                    continue;
                }
                // Only showing an object whose Priority is not 1 uses the budget, so priority-1
                // changes drain freely; with changesAllowed 1, the queue runs until the first such
                // show has been applied.
                if (data.Priority != 1 && data.Visible)
                {
                    changesRemaining--;
                }
                UpdateInfoAttach(camera, dataIndex, true);
                // Applies the record's current flag, which may have turned false since it was
                // queued.
                data.Object.Visible = data.Visible;
            }

            return changesRemaining;
        }

        private void UpdateAllwaysUpdateSet(LocationCamera camera)
        {
            for (int i = 0; i < alwaysUpdate.Count; i++)
            {
                var id = alwaysUpdate[i];
                var data = visibilityData[id];

                // RemoveObject leaves ids in alwaysUpdate, so inactive records are skipped here.
                if (!data.Active)
                {
                    continue;
                }

                // These objects re-read their live info-attach point on each call rather than
                // using the cached one.
                UpdateInfoAttach(camera, id, false);
                data.Visible = data.Visible;
            }
        }

        private void UpdateInfoAttachedChangedSet(LocationCamera camera)
        {
            for (int i = 0; i < infoAttachChanged.Count; i++)
            {
                UpdateInfoAttach(camera, infoAttachChanged[i], true);
            }
            // The list is emptied on each call, so Cull refills it every pass.
            infoAttachChanged.Clear();
        }

        private void UpdateLoadUnloadSet()
        {
            // Unloads in the order objects were hidden, only while total impact is at or above
            // MaxResourceImpact. Objects that became visible again are dropped and lose their
            // ShouldUnload flag.
            while (unloadSet.Count > 0 && TotalResourceImpact >= MaxResourceImpact)
            {
                var dataIndex = unloadSet.Dequeue();
                var data = visibilityData[dataIndex];
                // Removed or non-culled entries are dropped too, and the flag is cleared on any
                // active one, so a later hide can queue it again.
                if (data.Visible || !data.Active || !data.Cull)
                {
                    if (data.Active)
                    {
                        data.Flags.ClearInt(VisibilityBitFlags.ShouldUnload);
                        visibilityData[dataIndex] = data;
                    }
                    continue;
                }
     
                // Set invisible
                data.Object.Visible = false;
                // This will cancel the ShouldUnload
                data.Flags.ClearInt(VisibilityBitFlags.ShouldUnload);
                visibilityData[dataIndex] = data;
                // Subtracting after each hide ends the loop once under budget: with max 70 and
                // total 75, hiding impacts of 3 and then 4 leaves 68 and stops.
                TotalResourceImpact -= visibilityData[dataIndex].ResourceImpact;
            }
        }
        #endregion

        /// <summary>
        /// Indexed by VisibilityId; records are never removed, only marked inactive, so ids stay
        /// stable.
        /// </summary>
        private List<VisiblityData> visibilityData = new List<VisiblityData>(16);
        /// <summary>
        /// Free ids, handed out first in, first out by AddObject.
        /// </summary>
        private Queue<int> AvailableSlots = new Queue<int>(16);
        private int ActiveCount;

        private List<int> alwaysUpdate = new List<int>(16);
        private List<int> infoAttachChanged = new List<int>(16);
        /// <summary>
        /// Pending shows, keyed by the priority value computed in Cull.
        /// </summary>
        private PriorityQueue<int, float> showSet = new PriorityQueue<int, float>(16);
                
        /// <summary>
        /// Indices of records that went out of range, in the order they were hidden, each carrying
        /// the ShouldUnload flag.
        /// </summary>
        private Queue<int> unloadSet = new Queue<int>(16);
        private Queue<int> loadSet = new Queue<int>(16);
        private int MaxPerFrame = 1000;

        #region DebugGUI
        public VisibilityManager() { }
        int currentIndex;
        bool showData;
        string filter;

        /// <summary>
        /// Hidden Count is active minus visible, where visible includes records pending unload; the
        /// data list can be filtered by a substring of each object's Uid, and an empty filter lists
        /// every active record.
        /// </summary>
        public void DrawGUI()
        {
            GUI.DebugGUI.Label("Entity Visibility");
            GUI.DebugGUI.Field("Data Count", visibilityData.Count);
            GUI.DebugGUI.Field("Active", ActiveCount);
            GUI.DebugGUI.Field("Visible Count", VisibleCount);
            GUI.DebugGUI.Field("Hidden Count", ActiveCount - VisibleCount);
            GUI.DebugGUI.Field("Max Resource Impact", MaxResourceImpact);
            GUI.DebugGUI.Field("Total Resource Impact", TotalResourceImpact);           
            GUI.DebugGUI.Field("Available", AvailableSlots.Count);
            GUI.DebugGUI.Field("Unload List", unloadSet.Count);
            GUI.DebugGUI.Field("InfoAttach Changed", infoAttachChanged.Count);
            GUI.DebugGUI.Field("Always Update", alwaysUpdate.Count);

            if (GUI.DebugGUI.Section("  Data", ref showData))
            {
                filter = GUI.DebugGUI.TextField("Filter", filter);
                for (int i = 0; i < visibilityData.Count; i++)
                {
                    if (!visibilityData[i].Active)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(filter))
                    {
                        if (!visibilityData[i].Object.Uid.Contains(filter))
                        {
                            continue;
                        }
                    }

                    visibilityData[i].DrawGUI();
                }
            }
        }
        #endregion
    }
}
