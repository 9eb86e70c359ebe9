/*
 * Keeps one value-type record per registered scene object in a list indexed by the object's
 * VisibilityId, and reuses freed slots through a queue. Cull works only on these records: it
 * measures each object against a distance limit around the aim point and against the camera's
 * footprint on the ground plane, and projects indicator points to the screen. UpdateObjects then
 * pushes the results onto the objects, hiding only a limited number per call. Cull must run before
 * UpdateObjects in a frame for the pushed state to be current, and both skip inactive slots. Cull
 * does nothing while Cheats.CullScene is off.
 */
using System.Collections.Generic;
using Princess.Game.Cameras;
using UnityEngine;
using Princess.Utils.GUI;
using Princess.Utils;
using Princess.Game.UI;

namespace Princess.Game.World
{
    /**
     * Entities and resources outside of the frustum are disabled, this cache holds the old visibility state so that we
     * can check if anything has changed or not.
     **/
    public class VisibilityManager : IDebugGUI
    {
        string IDebugGUI.DisplayName { get { return "Visibility"; } }

        /// <summary>
        /// A struct, so every change must be written back into the list by index; editing a copy
        /// read from the list changes nothing.
        /// </summary>
        private struct VisiblityData : IDebugGUI
        {
            string IDebugGUI.DisplayName { get { return "Visibility Data"; } }
            public Vector3 Center;
            public Vector3 Extents;
            public Vector3 InfoAttach;
            public Vector3 InfoAttachScreenPosition;
            public bool UpdateInfoAttach;
            public float Radius;
            public bool Cull;
            public bool Visible;
            public bool InfoAttachVisible;
            public bool InfoAttachChanged;
            public bool Active;
            public int InstanceId;
            public SceneObject Object;

            public void DrawGUI()
            {
                DebugGUI.Space(10);
                DebugGUI.Label(Object.Owner.UID);
                DebugGUI.ToggleField("  Visible", Visible);
                DebugGUI.Field("  Radius", Radius);
                DebugGUI.ToggleField("  Cull", Cull);
                DebugGUI.ToggleField("  UpdateInfoAttach", UpdateInfoAttach);
                DebugGUI.ToggleField("  InfoAttachVisible", InfoAttachVisible);
                DebugGUI.ToggleField("  InfoAttachChanged", InfoAttachChanged);
                DebugGUI.Field("  InstanceId", InstanceId);
            }
        }
        
        /// <summary>
        /// VisibilityId value that means an object has no slot; RemoveObject resets objects back to
        /// it so they can be added again.
        /// </summary>
        private const int UNINITIALIZED_VISIBILITY_ID = -1;

        /// <summary>
        /// Slot indices freed by RemoveObject; AddObject takes from here before growing the list,
        /// so ids stay valid and the list never shrinks.
        /// </summary>
        private Queue<int> Available = new Queue<int>();

        private List<VisiblityData> visibilityData = new List<VisiblityData>(16);

        private bool showData;
        private string filter;

        public VisibilityManager() 
        {

        }
        
        #region Visibility Culling

        /// <summary>
        /// Static and shared by every instance; each Cull call overwrites it with the current
        /// camera's four ground edges.
        /// </summary>
        private static LineSegment[] groundViewExtents = new LineSegment[4];

        /// <summary>
        /// Reads the result of the last Cull; the entity must hold a valid slot, as an id of -1
        /// would index out of range.
        /// </summary>
        public bool IsInfoAttachOnScreen(SceneObject entity)
        {
            return visibilityData[entity.VisibilityId].InfoAttachVisible;
        }

        /// <summary>
        /// Returns the new slot id, or -1 when the entity already has a slot, in which case nothing
        /// changes.
        /// </summary>
        public int AddObject(SceneObject entity)
        {
            if (entity.VisibilityId != UNINITIALIZED_VISIBILITY_ID)
            {
                return UNINITIALIZED_VISIBILITY_ID;
            }

            // Provisional id for the append case; it is replaced below when a freed slot is
            // reused.
            var id = visibilityData.Count;
            var data = new VisiblityData()
            {
                Active = true,
                Visible = false,                
                InfoAttachVisible = false,
                InfoAttachChanged = true, // must be true so that we compute the screen position on the first frame
                UpdateInfoAttach = !entity.Owner.IsCharacter,
                Center = entity.Center,
                Extents = entity.Extents,
                Radius = entity.Extents.magnitude / 2.0f,
                InfoAttach = entity.InfoAttach,
                InstanceId = entity.Owner.InstanceId,

                Cull = entity.VisibilityCullingEnabled,
                Object = entity
            };

            // A freed slot is overwritten in place so ids of other objects are not shifted.
            if (Available.Count > 0)
            {
                id = Available.Dequeue();
                visibilityData[id] = data;
            }
            else
            {
                visibilityData.Add(data);
            }

            entity.VisibilityId = id;
            return id;
        }

        /// <summary>
        /// Lets callers register or refresh an entity without tracking whether it already has a
        /// slot.
        /// </summary>
        public void UpdateOrAddObject(SceneObject entity)
        {
            if (entity.VisibilityId == UNINITIALIZED_VISIBILITY_ID)
            {
                AddObject(entity);
                return;
            }

            UpdateObject(entity);
        }

        /// <summary>
        /// Copies the entity's own Visible flag into the record, so a state set directly on the
        /// entity replaces the stored one until the next Cull. Radius is not recomputed here even
        /// though Extents is updated.
        /// </summary>
        public void UpdateObject(SceneObject entity)
        {
            if (entity.VisibilityId == UNINITIALIZED_VISIBILITY_ID)
            {
                return;
            }

            var data = visibilityData[entity.VisibilityId];
            data.Center = entity.Center;
            data.Extents = entity.Extents;
            data.Visible = entity.Visible;
            data.InfoAttach = entity.InfoAttach;
            data.Cull = entity.VisibilityCullingEnabled;

            visibilityData[entity.VisibilityId] = data;
        }

        /// <summary>
        /// The slot stays in the list marked inactive, and the object's id is reset so a later
        /// AddObject gives it a fresh slot.
        /// </summary>
        public void RemoveObject(int id)
        {
            if (id == -1)
            {
                return;
            }

            var data = visibilityData[id];
            data.Active = false;
            data.Object.VisibilityId = UNINITIALIZED_VISIBILITY_ID;
            data.Object = null;
            visibilityData[id] = data;
            Available.Enqueue(id);
        }

        /// <summary>
        /// Computes new Visible and indicator state per active record without touching the scene
        /// objects. An object turns visible when its bounding circle, grown by CullLoadPadDistance,
        /// overlaps the ground footprint, and turns hidden only when it lies beyond the distance
        /// limit. Between the two it keeps its previous state, so it does not flicker at the
        /// footprint's edge.
        /// </summary>
        public void Cull(Vector3 aimPoint, Camera unityCamera)
        {            
            if (!Cheats.CullScene)
                return;

            GetGroundViewExtents(unityCamera, ref groundViewExtents);

            // The limit is the distance from the aim point to the ground point under viewport
            // corner (1,1), plus a padding value.
            float closestDistance = (aimPoint - groundViewExtents[2].p0).magnitude;
            float CullUnloadDistance = closestDistance + Cheats.CullUnloadPadDistance;

            for (int id = 0; id < visibilityData.Count; id++)
            {
                if (!visibilityData[id].Active)
                    continue;

                VisiblityData visibility = visibilityData[id];
                bool wasVisible = visibility.InfoAttachVisible;
                Vector3 prevInfoLocation = visibility.InfoAttachScreenPosition;

                // Reset first so that records that skip the indicator step end up not visible,
                // with Changed true only if they were visible last frame.
                visibility.InfoAttachVisible = false;
                visibility.InfoAttachChanged = wasVisible != visibility.InfoAttachVisible;

                var offset = aimPoint - visibility.Center;
                var distance = offset.magnitude;                
                var objectRadiusFromCenter = visibility.Radius;                

                // Check if the entity is outside the euclidean distance/cull frustum
                if (objectRadiusFromCenter + CullUnloadDistance < distance)
                {
                    // Objects past the distance limit are hidden and skip the indicator and
                    // footprint checks.
                    if (visibility.Visible)
                    {
                        visibility.Visible = false;                        
                    }

                    visibilityData[id] = visibility;
                    continue;
                }

                //Check if the floating indicator is visible
                if (visibility.UpdateInfoAttach)
                {
                    // Only non-character objects project their indicator point; for characters the
                    // flags keep the reset values set above.
                    visibility.InfoAttachScreenPosition = unityCamera.WorldToScreenPoint(visibility.InfoAttach);

                    // Pixel coordinates are truncated to ints, so motion within one pixel does not
                    // count: x going from 100.2 to 100.9 is no change, while 100.9 to 101.1 is.
                    var screenPositionChanged = ((int)visibility.InfoAttachScreenPosition.x != (int)prevInfoLocation.x) || ((int)visibility.InfoAttachScreenPosition.y != (int)prevInfoLocation.y);

                    visibility.InfoAttachVisible = LocationCamera.IsPointOnScreen(visibility.InfoAttachScreenPosition, new Vector2(25.0f,50.0f), unityCamera);

                    // An indicator counts as changed when it appears, when it disappears, or when
                    // it stays on screen and moves by at least one whole pixel.
                    visibility.InfoAttachChanged = ((wasVisible != visibility.InfoAttachVisible) || (visibility.InfoAttachVisible && screenPositionChanged));
                }
                
                var objectInsideTheFrustum = IsInsideGroundViewExtents(visibility.Center, visibility.Radius + Cheats.CullLoadPadDistance, groundViewExtents);

                //Check if the object is inside the perimter euclidean distance/inside the camera frustum
                if (!objectInsideTheFrustum)
                {
                    // Outside the footprint but within the distance limit, the stored Visible is
                    // left as it was.
                    visibilityData[id] = visibility;
                    continue;
                }

                if (!visibility.Visible)
                {
                    visibility.Visible = true;
                }

                visibilityData[id] = visibility;
            }
        }
        
        //Calculates the intersect to the plane originating at the puppet camera, with a direction from origin along the ray/facing forward
        //http://en.wikipedia.org/wiki/Line%E2%80%93plane_intersection
        //d is the magnitude of the vector to the plane origin, along the (line co-linear with the) normal starting at 0,0 world coordinates and continuing on forever towards the identified height
        private static Vector3 GetPointAtHeight(Ray ray, float height)
        {
            // Moves along the ray by t = (origin.y - height) / -direction.y. For example, origin y
            // 10, direction y -0.5 and height 0 give t = 20 and a point at y 0. The ray needs a
            // nonzero y direction.
            return ray.origin + (ray.origin.y - height) / -ray.direction.y * ray.direction;
        }
        
        /// <summary>
        /// Works in the XZ plane only and returns a signed distance: positive when the point lies
        /// to the left of the segment's direction, negative to the right.
        /// </summary>
        private static float SignedDistancePointToSegment(Vector3 p, LineSegment line)
        {
            var relativeV = line.line;
            var relativePoint = p - line.p0;

            //We need to get the direction because if P is to the left of the line it returns a positive vector P is to
            //the right of the line it returns a negative vector.
            var cross = relativeV.z * relativePoint.x - relativeV.x * relativePoint.z;
            // For a segment from (0,0,0) to (10,0,0) and point (5,0,-3), cross = 0*5 - 10*(-3) =
            // 30, so the point is on the left.
            var isPointLeft = cross > 0;

            // This dot product is the projection of the point onto the segment times the segment
            // length; zero or less means the point lies before p0, so the nearest point is p0
            // itself.
            var onRightSide = Vector3.Dot(relativePoint, relativeV);
            if (onRightSide <= 0)
            {
                return relativePoint.magnitude * (isPointLeft ?  1 : -1);
            }
            
            var lengthSqr = line.lengthSqr;
            // A projection of at least the squared length means the point lies past p1, so the
            // distance is measured to p1.
            if (lengthSqr <= onRightSide)
            {
                return (line.p1 - p).magnitude * (isPointLeft ? 1 : -1);
            }

            // Between the ends, the cross product divided by the length is the signed
            // perpendicular distance: 30 / 10 = 3 in the example above.
            return cross / line.length;
        }
        //http://stackoverflow.com/a/1560510
        private static bool IsInsideGroundViewExtents(Vector3 center, float radius, LineSegment[] groundViewExtents)
        {
            // The object is rejected only when it lies more than its radius on the negative side
            // of an edge. With radius 2, d = -3 returns false while d = -1 keeps testing. The
            // footprint's winding makes the inside the positive side.
            for (int linei = 0; linei < 4; ++linei)
            {
                float d = SignedDistancePointToSegment(center, groundViewExtents[linei]);
                // Keep going if it is closer to E[i] or F[i] or the outside so
                // find the shortest distance to the segment instead of an infinite line.
                if (d < -radius) //the distance needs to be greater than the radius
                {
                    return false;
                }
            }
            
            return true;
        }

        private static void GetGroundViewExtents(Camera unityCamera, ref LineSegment[] extents)
        {            
            // Rays through viewport corners (0,0), (0,1), (1,1) and (1,0), in that order around
            // the screen, are cut at height 0 to give the footprint corners.
            var near = new Vector3[4];
            var topRightRay = unityCamera.ViewportPointToRay(new Vector3(0, 0, 0));
            near[0] = GetPointAtHeight(topRightRay, 0);
            var topLeftRay = unityCamera.ViewportPointToRay(new Vector3(0, 1, 0));
            near[1] = GetPointAtHeight(topLeftRay, 0);
            var bottomLeftRay = unityCamera.ViewportPointToRay(new Vector3(1, 1, 0));
            near[2] = GetPointAtHeight(bottomLeftRay, 0);
            var bottomRightRay = unityCamera.ViewportPointToRay(new Vector3(1, 0, 0));
            near[3] = GetPointAtHeight(bottomRightRay, 0);            

            for (int linei = 0; linei < 4; ++linei)
            {
                extents[linei] = new LineSegment();
                extents[linei].p0 = near[linei];
                // Each edge runs from one corner to the next, and the last wraps back to corner 0
                // to close the shape.
                extents[linei].p1 = near[(linei < 3) ? linei + 1 : 0];
                extents[linei].line = extents[linei].p1 - extents[linei].p0;
                extents[linei].lengthSqr = extents[linei].line.sqrMagnitude;
                extents[linei].length = Mathf.Sqrt(extents[linei].line.sqrMagnitude);                
            }            
        }

        /// <summary>
        /// A class, so the array holds references and each entry is replaced with a new instance on
        /// every call.
        /// </summary>
        private class LineSegment
        {
            public Vector3 p0;
            public Vector3 p1;
            public Vector3 line;

            public float length;
            public float lengthSqr;
        }

        /// <summary>
        /// Applies the results of the last Cull to the scene objects. The budget counts only hides,
        /// so any number of objects can be shown. Once the budget reaches zero, no further Visible
        /// changes are applied in this call, including shows.
        /// </summary>
        public void UpdateObjects(int changesAllowed = 1)
        {            
            var loc = Service.Get<Location>();
            
            // With the default of 1, the first hide uses up the budget, and later culled objects
            // keep their current state until a later call.
            int maxTotalChanges = changesAllowed;

            for (int id = 0; id < visibilityData.Count; id++)
            {
                var visibility = visibilityData[id];

                if (!visibility.Active)
                {
                    continue;
                }

                var entity = visibility.Object;

                //Allow showing/hiding AKA disabling/enabling the objects
                if (maxTotalChanges > 0 && visibility.Cull)
                {
                    // Objects whose record has Cull off never have Visible set here.
                    var wasVisible = entity.Visible;

                    if (wasVisible && !visibility.Visible)
                    {
                        maxTotalChanges--;
                    }

                    entity.Visible = visibility.Visible;
                }

                // Indicator updates are not limited by the budget and are sent only when Cull
                // marked them changed.
                if (visibility.UpdateInfoAttach && visibility.InfoAttachChanged)
                {
                    entity.Owner.UpdateIndicatorVisibility(visibility.InfoAttachVisible, visibility.InfoAttach, visibility.InfoAttachScreenPosition);
                }
            }
        }

        #endregion

        #region GUI

        /// <summary>
        /// Lists active records, optionally filtered by a case-sensitive substring of the owner's
        /// UID.
        /// </summary>
        public void DrawGUI()
        {
            DebugGUI.Label("Entity Visibility");

            if (DebugGUI.Section("  Data", ref showData))
            {
                filter = DebugGUI.TextField("Filter", filter);

                for (int i = 0; i < visibilityData.Count; i++)
                {
                    if (!visibilityData[i].Active)
                        continue;

                    if (!string.IsNullOrEmpty(filter))
                    {
                        if (!visibilityData[i].Object.Owner.UID.Contains(filter))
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
