using UnityEngine;

namespace Princess.Game.World.Visibility
{
    /// <summary>
    /// An object handled by the visibility system, with the bounds and priority it is sorted and
    /// tested by.
    /// </summary>
    public interface IVisibilityObject
    {
        int VisibilityId { get; set; }
        bool Visible { get; set; }

        /// <summary>
        /// Reports whether culling applies to this object.
        /// </summary>
        bool VisibilityCullingEnabled    { get; }

        float ResourceImpact             { get; } // FPS (or MB, or what) impact on the visibility system

        bool UpdateInfoAttach            { get; } // if this is true, we want to always update the Info attach in the adapters whether they are visible or not (for tutorials)

        bool AlwaysUpdateIndicator       { get; } // if this is true, we want to always update the indicator attach in the adapters whether they are visible or not (for tutorials)
        #region Values for the Visibility structs

        float Radius { get; }

        int InstanceId { get; }
        int Priority { get; }

        Vector3 Center { get; }
        Vector3 Extents { get; }
        Vector3 InfoAttach { get; }
        #endregion
        string Uid { get; }

        /// <summary>
        /// Called with both world and screen positions of the indicator.
        /// </summary>
        void UpdateIndicatorVisibility( bool visible, Vector3 worldPosition, Vector3 screenPosition );

        void Unload();
    }
}
