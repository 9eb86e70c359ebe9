using Princess;
using Princess.Game.Cameras;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Splits the model's mesh by projected triangle size: triangles larger than threshold stay in
/// submesh 0 as the low-detail set, smaller ones move to the last submesh and are shown only with
/// the detail materials when zoomed in.
/// </summary>
public class LodSubMeshGenerator : MonoBehaviour
{
    public Action OnLodMaterialChange;


    public bool useLodView = true;
    public bool use3Dcull = true;

    [Range(0, 10)]
    public float threshold = 2.0f;
    
    // Here for debug purposes ONLY!
    [SerializeField]
    private int TriangleCount = 0;
    // Here for debug purposes ONLY!
    [SerializeField]
    private string Reduced = "0%";

    private float currentThreshold;
    private bool currentCull;
    private float lodFadeValue;
    private bool currentView = true;
    private bool areWeSkinned = false; //SkinnedMesh or MeshFilter
    private bool canWeLOD = true;

    private Material[] lodMaterials;
    private Material[] detailMaterials;

    /// <summary>
    /// Heron's formula on screen coordinates; z is ignored. Example: legs 3 and 4 with hypotenuse 5
    /// give s = 6 and area sqrt(6*3*2*1) = 6.
    /// </summary>
    private float CalculateArea2d(Vector2 pa, Vector2 pb, Vector2 pc)
    {
        // Uses Heron's formula to calculate the area of the triangle
        // distance from one corner to another
        float a = (pa - pb).magnitude;
        float b = (pb - pc).magnitude;
        float c = (pa - pc).magnitude;
        float s = (a + b + c) / 2.0f;
        return Mathf.Sqrt(s * (s - a) * (s - b) * (s - c));
    }

    private Camera GetMainCamera()
    {
        return Camera.main;
    }

    /// <summary>
    /// Half the cross product length, so for screen points the z depth also adds to the area.
    /// </summary>
    private float CalculateArea3d(Vector3 pa, Vector3 pb, Vector3 pc)
    {
        Vector3 cross = Vector3.Cross(pb - pa, pc - pa);
        return cross.magnitude / 2.0f;
    }
    
    
    /// <summary>
    /// Compute the LOD Mesh set.
    /// </summary>
    private void ComputeLodMeshSet(Transform modelTran, ref Mesh mesh, bool recompute)
    {
        // A negative threshold is clamped to zero, so every triangle with positive area counts as
        // large.
        if (threshold < 0.0f)
        {
            threshold = 0.0f;
        }

        // Records the settings used so Update can tell when threshold or use3Dcull changes and
        // rebuild.
        currentThreshold = threshold;
        currentCull = use3Dcull;
        Camera cam = GetMainCamera();
        if (cam == null)
        {
            return;
        }

        // move model to center of screen so as to make LOD more universally apparent
        Vector3 oldTranPos = modelTran.position;
        // The plane through the origin spanned by the x and z axes, that is the world y = 0 ground
        // plane.
        Plane plane = new Plane(new Vector3(0.0f,0.0f,0.0f), new Vector3(1.0f, 0.0f,0.0f), new Vector3(0.0f, 0.0f,1.0f));
        Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0.0f));
        float hitDistance;
        // The model is moved to where the view centre hits the ground, so the split does not
        // depend on where the building sits on screen; if the ray misses, the model stays where it
        // is.
        if (plane.Raycast(ray, out hitDistance))
        {
            modelTran.position = ray.GetPoint(hitDistance);
        }

        if (mesh)
        {
            // Assume MeshFilter.sharedMesh is set and valid...
            int subMeshKeep = mesh.subMeshCount - 1;
            
            // Fetch initial mesh information
            int[] oldMeshTriangles = mesh.GetTriangles(0);
            // When recomputing, submesh 0 and submesh 1 are merged so every triangle is sorted
            // again under the new threshold.
            if (recompute)
            {
                // This is only true if we already have LOD made and are resetting our triangle data in its place. 
                int[] oldLodMeshTriangles = mesh.GetTriangles(1);

                // Grab both sets of triangles.
                int[] usedTriangles = new int[oldLodMeshTriangles.Length + oldMeshTriangles.Length];
                oldMeshTriangles.CopyTo(usedTriangles, 0);
                oldLodMeshTriangles.CopyTo(usedTriangles, oldMeshTriangles.Length);
                // Sets our compuations from now on based on the LOD mesh --> since they should be higher quality.
                oldMeshTriangles = usedTriangles;
            }

            // make sure the mesh is valid
            if (oldMeshTriangles.Length == 0)
            {
                // The position must be restored on every exit after the move, or the model stays
                // at the view centre.
                modelTran.position = oldTranPos;
                Log.Warning("ERROR: No triangles found");
                canWeLOD = false;
                return;
            }
            // Fetch model specific information
            Vector3[] oldMeshVertices = mesh.vertices;
            
            // initialize new mesh triangle set
            int[] meshTriangles = new int[oldMeshTriangles.Length];
            int initialMeshTrianglesLength = oldMeshTriangles.Length;
            int numberOfInitialTriangles = initialMeshTrianglesLength / 3; // For fun, find the number of true triangles. 
            int newCount = 0;
            int updatedCount = 0;
            // Triangle indices come in groups of three, and both output arrays are filled in step,
            // so every source triangle lands in exactly one of them.
            for (int i = 0; i < initialMeshTrianglesLength; i += 3)
            {
                // Fetch the model-space vertex indexes of the first (a),second (b), and third (c) vertexes of our triangle.
                int a = oldMeshTriangles[i];
                int b = oldMeshTriangles[i + 1];
                int c = oldMeshTriangles[i + 2];

                // Transform the first, second, and third model-space vertexes into WorldSpace.
                Vector3 aWorld = cam.WorldToScreenPoint(modelTran.TransformPoint(oldMeshVertices[a]));
                Vector3 bWorld = cam.WorldToScreenPoint(modelTran.TransformPoint(oldMeshVertices[b]));
                Vector3 cWorld = cam.WorldToScreenPoint(modelTran.TransformPoint(oldMeshVertices[c]));

                float area = use3Dcull ? CalculateArea3d(aWorld, bWorld, cWorld) : CalculateArea2d(aWorld, bWorld, cWorld);
                if (area > threshold)
                {
                    meshTriangles[newCount++] = a;
                    meshTriangles[newCount++] = b;
                    meshTriangles[newCount++] = c;
                }
                else
                {
                    // Overwriting the source array in place is sound because updatedCount never
                    // passes i.
                    oldMeshTriangles[updatedCount++] = a;
                    oldMeshTriangles[updatedCount++] = b;
                    oldMeshTriangles[updatedCount++] = c;
                }
            }
            // Restores the model before the early exit below so an empty result does not leave it
            // moved.
            modelTran.position = oldTranPos;

            // With no large triangles submesh 0 would be empty, so LOD is turned off and Update
            // removes this component.
            if (newCount == 0)
            {
                Log.Warning("ERROR: NO LOD TRIANGLES");
                canWeLOD = false;
                return;
            }
            // For Fun...
            TriangleCount = (newCount / 3);
            // Another bit of fun --> the LOD mesh % 
            int theNewP = (newCount * (100) / initialMeshTrianglesLength);
            Reduced = "" + (100 - theNewP) + "%";

            LocationCamera locCam = Service.Get<LocationCamera>();
            
            // Trims both arrays to their filled length before writing them to the submeshes.
            Array.Resize(ref meshTriangles, newCount);
            Array.Resize(ref oldMeshTriangles, updatedCount);
            mesh.SetTriangles(oldMeshTriangles, subMeshKeep);
            mesh.SetTriangles(meshTriangles, 0);
        }
    }

    /// <summary>
    /// Depth-first search for a child named "model" below the given transform.
    /// </summary>
    Transform FindInChild(Transform child)
    {
        Transform found = child.Find("model");
        if(found == null)
        {
            foreach(Transform c in child)
            {
                found = FindInChild(c);
                if(found != null)
                    return found;
            }
        }
        return found;
    }

    /// <summary>
    /// Needs a PrefabInfo on this object or a parent, with MainMesh set.
    /// </summary>
    Transform LocateModel()
    {
        PrefabInfo prefabInfo = GetComponentInParent<PrefabInfo>();
        return prefabInfo.MainMesh.transform;
    }

    // Use this for initialization
    public void Start()
    {
        // Must run before GetModelMesh, which reads areWeSkinned.
        DetermineIfWeAreCapableOfLOD();

        Transform modelTran = LocateModel();
        
        GameObject model = modelTran.gameObject;
        Mesh mesh = GetModelMesh(model);
        
        try
        {
            // The ENABLE_LOD_MESHES game constant can only turn off LOD that the capability check
            // allowed; if it can't be read, the earlier result stays.
            canWeLOD = canWeLOD && Service.Get<Princess.Game.Data.GameData>().GetItem<Princess.Game.Data.Items.ConstantItem>("ENABLE_LOD_MESHES").BoolValue;
        }
        catch (Exception e)
        {
            Log.Warning("err no game data for enable_lod_meshes:  " + e);
        }
        if (canWeLOD && mesh && mesh.isReadable)
        {   // Setup sub mesh for saved off triangles
            int oldSubmeshCount = mesh.subMeshCount;
            // Adds the extra submesh that receives the small triangles before they are computed.
            mesh.subMeshCount = oldSubmeshCount + 1; // Add a sub-mesh for our LOD triangles
            ComputeLodMeshSet(modelTran, ref mesh, false); // Do math on the mesh.
            UpdateSkinnedMesh(model, mesh); // Update the skinned mesh with our new info. 
            // Passing true frees the CPU copy of the mesh after upload, so the mesh is no longer
            // readable.
            mesh.UploadMeshData(true);

            // Setup materials
            // Create a copy of the material and modify it for the detail view
            lodMaterials = model.GetComponent<MeshRenderer>().materials;

            detailMaterials= new Material[2];
            Material detailedMaterial = new Material(lodMaterials[0]);
            detailedMaterial.shader = Shader.Find("Princess/Unlit/Texture Tint Lod");
            // The detail set keeps the original first material and adds a copy using the LOD
            // shader for the small-triangle submesh.
            detailMaterials[0] = lodMaterials[0];
            detailMaterials[1] = detailedMaterial;
        }
        else
        {
            if (mesh)
            {
                if (mesh.isReadable)
                {
                    mesh.UploadMeshData(true);
                }
                Log.Warning("Mesh : " + mesh.name + " is not readable in " + gameObject.name);
            }
            else
            {
                Log.Warning("Mesh not found for model : " + gameObject.name);
            }

            // Fixed values so the state matches; with canWeLOD false, Update will destroy this
            // component.
            currentView = useLodView;

            currentThreshold = threshold;
            currentCull = use3Dcull;
            canWeLOD = false;
        }
    }

    void RecomputeLodMeshSet()
    {
        Transform modelTran = LocateModel();
        GameObject model = modelTran.gameObject;
        Mesh mesh = GetModelMesh(model);
        if (mesh)
        {
            ComputeLodMeshSet(modelTran, ref mesh, true);
            UpdateSkinnedMesh(model, mesh);
        }
    }

    void DetermineIfWeAreCapableOfLOD()
    {
        Transform modelTran = LocateModel();
        GameObject model = modelTran.gameObject;
        MeshFilter mFilter = model.GetComponent<MeshFilter>();
        areWeSkinned = mFilter == null ? true : false;
        if (areWeSkinned)
        {
            canWeLOD = false;
            return;
        }

        // Only single-submesh models with the "Princess/Unlit/Texture Tint" shader qualify.
        if (mFilter.mesh.subMeshCount != 1)
        {
            canWeLOD = false;
        }

        Material mat = model.GetComponent<MeshRenderer>().materials[0];
        if (mat == null || !mat.shader.name.Equals("Princess/Unlit/Texture Tint"))
        {
            canWeLOD = false;
        }
    }

    private Mesh GetModelMesh(GameObject model)
    {
        if (!areWeSkinned)
        {
            MeshFilter meshFilter = model.GetComponent<MeshFilter>();
            // meshFilter.mesh gives an instance owned by this renderer, so changes don't reach the
            // shared asset.
            return meshFilter.mesh;
        }
        else
        {
            canWeLOD = false;
            return null;
        }
    }

    private void SetModelMesh(GameObject model, Mesh mesh)
    {
        if (!areWeSkinned)
        {
            MeshFilter meshFilter = model.GetComponent<MeshFilter>();
            meshFilter.mesh = mesh;
        }
    }

    private void UpdateSkinnedMesh(GameObject model, Mesh mesh)
    {
        if(areWeSkinned)
        {
            SkinnedMeshRenderer skin = model.GetComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
        }
    }

    void UpdateLodView()
    {
        if (!canWeLOD)
        {
            return;
        }
        // Determine the view this frame
        if (useLodView != currentView)
        {
            currentView = useLodView;
            Transform modelTran = LocateModel();
            if (modelTran == null)
            {
                Log.Warning("modelTran is null for " + this.name);
                return;
            }
            GameObject model = modelTran.gameObject;
            if (model == null)
            {
                Log.Warning("model is null for " + this.name);
                return;
            }

            // Update only when the view actually changes
            MeshRenderer mr = model.GetComponent<MeshRenderer>();
            if (mr == null)
            {
                Log.Warning("No MeshRenderer found for " + this.name);
                return;
            }

            if (useLodView)
            {
                mr.materials = lodMaterials;                
            }
            else
            {
                mr.materials = detailMaterials;                
            }
            if (OnLodMaterialChange != null)
            {
                OnLodMaterialChange();
            }
        }

        if (!useLodView)
        {
            if (detailMaterials == null || detailMaterials.Length < 2)
            {
                Log.Warning("Detail materials array lacks second element for " + this.name);
                return;
            }

            Material mat1 = detailMaterials[1];
            if (mat1 == null)
            {
                Log.Warning("detailMaterials[1] is set to a null value" + this.name);
                return;
            }

            // While the detail view is on, the alpha of the detail material is set each frame from
            // lodFadeValue.
            Color col = mat1.GetColor("_Color");
            col.a = lodFadeValue;
            mat1.SetColor("_Color", col);
        }    
    }


    // Update is called once per frame
    public void Update()
    {

        if (!canWeLOD)
        {
            Component.Destroy(this);
            return;
        }

        // A threshold or cull-mode change in the inspector at runtime triggers a rebuild.
        if ((threshold != currentThreshold) || (currentCull != use3Dcull))
        {
            RecomputeLodMeshSet();
        }

        LocationCamera camera = Service.Get<LocationCamera>();
        float percent = camera.ZoomPercentage();
        // Zoomed in below 25% the detail view is on. The fade is 1 - clamp((p - 0.15) * 10): p =
        // 0.15 or less gives 1, p = 0.2 gives 0.5, and p = 0.25 gives 0.
        if (percent < .25)
        {
            useLodView = false;
            lodFadeValue = (percent - .15f) * 10.0f;
            lodFadeValue = 1 - (lodFadeValue < 0.0f ? 0.0f : lodFadeValue > 1.0f ? 1.0f : lodFadeValue);
        }
        else
        {
            useLodView = true;
        }
        
        UpdateLodView();
    }
}
