using UnityEngine;

namespace Princess.Utils
{
    /**
     * Calculates the viewable bounds for a camera at a given projection.
     * Currently this only projects into 2D space (m_y)
     */
    public class ViewBounds
    {
        /** Data about a line segment. */
        struct LineSegment
        {
            public Vector3 p0;
            public Vector3 p1;
            public Vector3 line;
            public float length;
            public float lengthSqr;
        }

        // Data
        private Vector3[] points = new Vector3[4];
        private LineSegment[] extents = new LineSegment[4];

        // Properties.
        public float RadiusSqr { get; private set; }
        public Vector3 Center { get; private set; }

        // Accessors for the bounds.
        public Vector3 Min { get { return points[0]; } }
        public Vector3 Top { get { return points[1]; } }
        public Vector3 Max { get { return points[2]; } }
        public Vector3 Bottom { get { return points[3]; } }

        public ViewBounds()
        {
        }

        public ViewBounds(Vector3 min, Vector3 top, Vector3 max, Vector3 bottom)
        {
            SetData(min, top, max, bottom);
        }

        public void Set(Camera camera, float offset = 0)
        {
            Vector3 min = Vector3.zero, top = Vector3.zero, max = Vector3.zero, bottom = Vector3.zero;
            float dist = 0;

            // Viewport corners are pushed outward by offset, so a positive offset widens the
            // ground area used for culling.
            Utilities.ViewportToGroundPlane(camera, new Vector3(0 - offset, 0 - offset, 0), out min, out dist);
            Utilities.ViewportToGroundPlane(camera, new Vector3(0 - offset, 1 + offset, 0), out top, out dist);
            Utilities.ViewportToGroundPlane(camera, new Vector3(1 + offset, 1 + offset, 0), out max, out dist);
            Utilities.ViewportToGroundPlane(camera, new Vector3(1 + offset, 0 - offset, 0), out bottom, out dist);

            SetData(min, top, max, bottom);
        }

        public void SetData(Vector3 min, Vector3 top, Vector3 max, Vector3 bottom)
        {
            // Clear the center.
            Center = Vector3.zero;

            // Set points, aggregate the center and set for averaging later.
            Center += (points[0] = min);
            Center += (points[1] = top);
            Center += (points[2] = max);
            Center += (points[3] = bottom);
            // Center is the average of the four corners; e.g. corners at x 0, 0, 10, 10 give a
            // center x of 5.
            Center /= points.Length;

            // Create lines for intersection testing.
            // Line segments start on index 0, ie (min,top)
            for (int i = 0; i < 4; ++i)
            {
                int j = (i + 1) % points.Length;
                extents[i].p0 = points[i];
                extents[i].p1 = points[j];
                extents[i].line = extents[i].p1 - extents[i].p0;
                extents[i].lengthSqr = extents[i].line.sqrMagnitude;
                extents[i].length = Mathf.Sqrt(extents[i].line.sqrMagnitude);
            }

            FindRadiusSqr();
        }

        /** Finds the squared radius. */
        private void FindRadiusSqr()
        {
            // RadiusSqr is the largest squared distance from the center to any corner.
            float greatest = float.MinValue;
            Vector3 focus = Center;

            for (int i = 0; i < 4; ++i)
            {
                float distAway = (focus - points[i]).sqrMagnitude;

                if (distAway > greatest)
                {
                    greatest = distAway;
                    RadiusSqr = distAway;
                }
            }
        }

        /** Tests if the sphere at point with radius r intersects this bounds. */
        public bool Intersects(Vector3 point, float radius)
        {
            // This threshold is compared against squared distances, so it is the radius squared.
            float testDist = radius * radius;

            for (int i = 0; i < 4; ++i)
            {
                float d = SignedDistancePointToSegment(point, i);
                // A negative sign means the point lies on the far side of that edge. A point that
                // is farther than the threshold outside any single edge is rejected.
                if (d < -testDist)
                    return false;
            }
            return true;
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void DebugDraw()
        {
            DrawDebugSquare();
        }

        /** m_y = 0 for draw. Draws the square in world space. */
        private void DrawDebugSquare()
        {
            // Top to right
            Debug.DrawLine(points[0], points[1], Color.red);
            // Right to bottom
            Debug.DrawLine(points[1], points[2], Color.yellow);
            // Bottom to left
            Debug.DrawLine(points[2], points[3], Color.green);
            // Left to top
            Debug.DrawLine(points[3], points[0], Color.blue);
        }

        /// <summary>
        /// Gets the signed distance from a point P to a line segment L, given index I
        /// </summary>
        private float SignedDistancePointToSegment(Vector3 p, int l)
        {
            // Get the vector from P0 to P1
            Vector3 line = extents[l].line;
            // Get the vector from P0 to P
            Vector3 pp = p;
            pp -= extents[l].p0;
            // Get direction
            float cross = (line.z * pp.x) - (line.x * pp.z);
            // The sign comes from the 2D cross product in the XZ plane, so it depends on the
            // winding order of the points. Y is ignored.
            float direction = cross > 0 ? 1 : -1;

            // Calculate distance from P0 to C1 => (P0 dot L), this is the vector projection (A dot B / |B|) and check if it's less than 0
            float projection = (pp.x * line.x) + (pp.z * line.z);
            // Here the nearest point on the segment is p0, and the squared distance is returned.
            if (projection <= 0)
                return pp.sqrMagnitude * direction;

            // Check if it's greater than |L|^2
            float lengthsq = extents[l].lengthSqr;
            // Here the nearest point on the segment is p1.
            if (lengthsq <= projection)
            {
                pp = extents[l].p1;
                pp -= p;
                return pp.sqrMagnitude * direction;
            }

            // This should be the scalar projection of vector P onto the unit vector L
            // If D is the distance between the lines we want to know what the distance is
            // between any point along L and L. So we begin by computing the cross product
            // between L and P, which should just give us how far away all of D is. However,
            // we need it in euclidean distance (meters), so we divide it by the magnitude of L.
            float dist = cross / extents[l].length;
            return dist * dist * direction;
        }
    }
}
