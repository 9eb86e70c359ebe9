/*
 * Caches references to the standard parts of a prefab hierarchy so other code can reach them
 * without searching. UpdateFromSelf walks the expected child layout under this object and fills
 * the fields, so it must run before anything reads them. CalculateResourceImpact turns the main
 * mesh's triangle count into a cost figure, and DrawGUI shows the cached references in a debug
 * panel.
 */
using UnityEngine;
using System.Diagnostics;
using Princess.Utils;
using Princess.Utils.GUI;

namespace Princess
{
    public class PrefabInfo : MonoBehaviour, IDebugGUI
    {
        public Transform Xform;
        public Transform AnimationRoot;
        public Transform Model;
        public Transform MainMesh;
        public MeshRenderer MainMeshRenderer;
        public Transform Shadow;
        public Transform ShadowPlane;
        public MeshRenderer ShadowPlaneRenderer;
        public MeshFilter ShadowPlaneMesh;
        public Vector2[] ShadowTextureUV;
        public Transform InfoAttach;
        public Transform CharacterAttach;
        public Transform ActiveState;
        public Collider InputCollider;
        public Animator Animator;
        public float ResourceImpact;
        public Transform Root;

        public void UpdateFromSelf()
        {
            Root = transform;
            Xform = transform.FindChild("Xform");

            // The lines below use Xform directly, so a prefab without a direct child named "Xform"
            // makes this method throw.
            InputCollider = Xform.GetComponent<Collider>();
            InfoAttach = Utilities.FindChildRecursive(Xform, "InfoAttach");
            CharacterAttach = Utilities.FindChildRecursive(Xform, "CharacterAttach");
            AnimationRoot = Xform.FindChild("AnimationRoot");
            // Two layouts are accepted: Xform/AnimationRoot/Model, or Xform/Model with no
            // AnimationRoot. In the second case the Model transform also serves as the animation
            // root.
            if (AnimationRoot == null)
            {
                AnimationRoot = Xform.FindChild("Model");
                Model = AnimationRoot;
            }
            else
            {
                Model = AnimationRoot.FindChild("Model");
            }

            if (Model != null)
            {
                Animator = Model.GetComponent<Animator>();
                // A Model with children must hold its mesh in a direct child named "model" in
                // lower case; a childless Model is itself the mesh. If children exist but none has
                // that name, MainMesh is null and the shadow lookup is skipped.
                MainMesh = Model.GetChildCount() > 0 ? Model.FindChild("model") : Model;

                if (MainMesh != null)
                {
                    MainMeshRenderer = MainMesh.GetComponent<MeshRenderer>();
                    ActiveState = Model.FindChild("Active");
                    Shadow = Utilities.FindChildRecursive(MainMesh, "shadow");
                    if (Shadow != null)
                    {
                        GameObject plane = UnityUtils.FindGameObject(Shadow.gameObject, "plane");
                        if (plane != null)
                        {
                            ShadowPlane = plane.transform;
                            ShadowPlaneRenderer = plane.GetComponent<MeshRenderer>();
                            ShadowPlaneMesh = plane.GetComponent<MeshFilter>();
                        }
                    }
                }
            }

            if (Animator == null)
            {
                // Falls back to an Animator on the root when Model has none or wasn't found.
                Animator = Root.GetComponent<Animator>();
            }
        }

        /// <summary>
        /// Calls to this method are compiled only where UNITY_EDITOR is defined. Elsewhere
        /// ResourceImpact keeps its serialized value.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        public void CalculateResourceImpact()
        {
            ResourceImpact = 1.0f;
            if (MainMesh == null) return;

            MeshFilter mf = MainMesh.GetComponent<MeshFilter>();
            if (mf == null) return;

            Mesh mesh = mf.sharedMesh;
            if (mesh == null) return;
            var tris = mesh.triangles.Length / 3;
            // Example: 9000 index entries give 3000 triangles and an impact of 1.0. Without a
            // MainMesh, filter or mesh the value stays at the default 1.0.
            ResourceImpact = tris / 3000f;
        }

        public string DisplayName
        {
            get { return "PrefabInfo"; }
        }

        public void DrawGUI()
        {
            DebugGUI.BeginBoxPanel();
            DebugGUI.Field("Root", Root);
            DebugGUI.Field("Xform", Xform);
            DebugGUI.Field("AnimationRoot", AnimationRoot);
            DebugGUI.Field("Model", Model);
            DebugGUI.Field("MainMesh", MainMesh);
            DebugGUI.Field("MainMeshRenderer", MainMeshRenderer);
            DebugGUI.Field("Shadow", Shadow);
            DebugGUI.Field("ShadowPlane", ShadowPlane);
            DebugGUI.Field("ShadowPlaneRenderer", ShadowPlaneRenderer);
            DebugGUI.Field("ShadowPlaneMesh", ShadowPlaneMesh);
            DebugGUI.Field("InfoAttach", InfoAttach);
            DebugGUI.Field("CharacterAttach", CharacterAttach);
            DebugGUI.Field("ActiveState", ActiveState);
            DebugGUI.Field("InputCollider", InputCollider);
            DebugGUI.Field("Animator", Animator);
            DebugGUI.EndPanel();
        }
    }
}
