/*
 * A UI Graphic that builds an empty mesh, so it draws nothing yet can still be a raycast target.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Princess
{
    public class InvisibleUICollider : Graphic
    {
        protected override void OnPopulateMesh(Mesh m)
        {
            m.Clear();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }
}
