/*
 * Wraps a scene GameObject together with the PrefabInfo fetched or created for it. It exposes the
 * info's transforms, renderers, collider, animator and resource impact as read-only properties.
 * Position and Rotation read and write the info's Root transform in world space, while Name, Id,
 * Layer, SetActive, SetParent and Destroy act on RootObject itself. Sync moves this object into
 * another one's place, and DrawGUI feeds the debug panel.
 */
using UnityEngine;
using Princess.Utils;
using GUI = Princess.Utils.GUI;

namespace Princess.Game.World
{
    public class UnityObject : IDebugGUI
    {
        #region IDebugGUI
        string IDebugGUI.DisplayName
        {
            get { return "Unity Object"; }
        }
        #endregion

        #region Ctor
        public UnityObject(GameObject root, string prefab, string name)
        {
            // info is assigned first because Animator, like every transform property, reads
            // through it.
            info = UnityUtils.GetOrCreatePrefabInfo(root);
            RootObject = root;
            RootObject.name = name;

            if (Animator != null)
            {
                Animator.logWarnings = false;
            }
        }
        #endregion

        #region Properties
        private PrefabInfo info;
        public GameObject RootObject;
        public Transform Root { get { return info.Root; } }
        public Transform Xform { get { return info.Xform; } }
        public Transform AnimationRoot { get { return info.AnimationRoot; } }
        public Transform Model { get { return info.Model; } }
        public Transform MainMesh { get { return info.MainMesh; } }
        public MeshRenderer MainMeshRenderer { get { return info.MainMeshRenderer; } }
        public Transform Shadow { get { return info.Shadow; } }
        public Transform ShadowPlane { get { return info.ShadowPlane; } }
        public MeshRenderer ShadowPlaneRenderer { get { return info.ShadowPlaneRenderer; } }
        public MeshFilter ShadowPlaneMesh { get { return info.ShadowPlaneMesh; } }        
        public Transform InfoAttach { get { return info.InfoAttach; } }
        public Transform CharacterAttach { get { return info.CharacterAttach; } }
        public Transform ActiveState { get { return info.ActiveState; } }
        public Collider InputCollider { get { return info.InputCollider; } }
        public Animator Animator { get { return info.Animator; } }
        public float ResourceImpact { get { return info.ResourceImpact; } }
        public string Name { get { return RootObject.name; } }
        /// <summary>
        /// This is Unity's instance ID of RootObject, which is unique among loaded objects.
        /// </summary>
        public int Id { get { return RootObject.GetInstanceID(); } }
        public Vector3 Position
        {
            get { return Root.position; }
            set { Root.position = value; }
        }
        public Quaternion Rotation
        {
            get { return Root.rotation; }
            set { Root.rotation = value; }
        }
        public int Layer { get { return RootObject.layer; } }
        #endregion

        #region Methods
        public void SetActive(bool active)
        {
            RootObject.SetActive(active);
        }

        public void SetParent(GameObject parent)
        {
            // worldPositionStays is false, so the local pose is kept and the world pose follows
            // the new parent.
            RootObject.transform.SetParent(parent.transform, false);
        }
        public void Sync(UnityObject other)
        {
            // Sync takes over the other object's place: the same parent, the same world position
            // and rotation with scale left untouched, its FootprintCollider child and its Xform
            // layer.
            Root.SetParent(other.Root.parent);
            SyncTransform(Root, other.Root);
            // A FootprintCollider found under the other Root moves across with its world pose
            // kept, so it is no longer a child of the other object.
            var footprintCollider = other.Root.FindChild("FootprintCollider");

            if (footprintCollider != null)
            {
                footprintCollider.SetParent(Root, true);
            }
            Xform.gameObject.layer = other.Xform.gameObject.layer;
        }

        /// <summary>
        /// Copies world position and rotation only, and does nothing if either transform is null.
        /// </summary>
        public void SyncTransform(Transform a, Transform b)
        {
            if (a == null || b == null)
            {
                return;
            }
            a.position = b.position;
            a.rotation = b.rotation;
        }

        public void Destroy()
        {
            UnityUtils.DestroyGameObject(RootObject);
        }
        #endregion

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are dropped from builds where
        /// UNITY_EDITOR is not defined.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void UpdatePrefabInfo()
        {
            info.UpdateFromSelf();
        }

        #region DebugGUI
        /// <summary>
        /// The ref argument keeps the PrefabInfo section expanded or collapsed between GUI frames.
        /// </summary>
        bool debugShowPrefabInfo;
        public void DrawGUI()
        {
            GUI.DebugGUI.Field("  Id:", Id);
            GUI.DebugGUI.Field("  Name", Name);
            GUI.DebugGUI.Field("  Pos", Position);
            GUI.DebugGUI.Field("  Rot", Rotation.eulerAngles);
            if (GUI.DebugGUI.Section("  PrefabInfo", ref debugShowPrefabInfo))
            {
                info.DrawGUI();
            }
        }
        #endregion
    }

}
