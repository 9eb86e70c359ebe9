/*
 * Keeps a terrain chunk's tile size, its scene object and one overlay GameObject per content
 * group, keyed by the group's Uid. CreateOverlays makes a child object with a mesh filter and a
 * shadowless renderer for every ContentGroupItem in the game data, reusing entries that still
 * exist, and can also rebuild their meshes. UpdateOverlayMesh swaps a group's mesh for a fresh
 * one, which CreateOverlayMesh fills with one quad per chunk tile whose content group matches.
 * ClearOverlays destroys the meshes and objects but keeps the keys. CreateOverlays must run before
 * UpdateOverlayMesh, because overlayList stays null until then.
 */
using System.Collections.Generic;
using Princess.Game.Data.Items;
using Princess.Utils;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace Princess.Game.World
{
    public class TerrainVisualsChunkData
    {
        #region Ctor
        public TerrainVisualsChunkData(int tileWidth, int tileHeight, SceneObject xform)
        {
            SceneObject = xform;
            TileWidth = tileWidth;
            TileHeight = tileHeight;
        }
        #endregion

        #region Properties
        public int TileWidth { get; private set; }
        public int TileHeight { get; private set; }
        public SceneObject SceneObject { get; private set; }
        public bool HasOverlays { get { return overlayList != null && overlayList.Count > 0; } }
        public bool Visible { get; set; }
        Dictionary<string, GameObject> overlayList;
        #endregion
             
        #region Content Overlays
        public void CreateOverlays(Dictionary<string, Material> overlayMaterials, bool createMesh = false)
        {
            var list = Service.Get<Data.GameData>().GetItemsByType<ContentGroupItem>();
            
            foreach (var group in list)
            {
                // A group gets a new object when there is no list yet, when its key is missing, or
                // when its stored object compares equal to null, so entries left by ClearOverlays
                // can be rebuilt.
                if (overlayList == null || !overlayList.ContainsKey(group.Uid) || overlayList[group.Uid] == null)
                {
                    var gameObject = new GameObject("overlay_" + group.Uid);
                    gameObject.transform.SetParent(SceneObject.RootObject.transform, false);
                    // The world position is set to the origin, not the chunk's, because
                    // CreateOverlayMesh writes vertices in absolute world tile coordinates and the
                    // overlay must sit at zero to line up.
                    gameObject.transform.position = Vector3.zero;
                    gameObject.transform.localRotation = Quaternion.identity;
                    gameObject.transform.localScale = Vector3.one;
                    gameObject.AddComponent<MeshFilter>();
                    var renderer = gameObject.AddComponent<MeshRenderer>();
                    renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;

                    Material overlayMat;
                    // A group with no entry in overlayMaterials keeps a renderer without a
                    // material.
                    if (overlayMaterials.TryGetValue(group.Uid, out overlayMat))
                    {
                        renderer.sharedMaterial = overlayMat;
                    }

                    if (overlayList == null)
                    {
                        overlayList = new Dictionary<string, GameObject>();
                    }
                    // The key can already exist with a null object; the indexer replaces it, where
                    // Add would throw on the duplicate key.
                    if (overlayList.ContainsKey(group.Uid))
                    {
                        overlayList[group.Uid] = gameObject;
                    }
                    else
                    {
                        overlayList.Add(group.Uid, gameObject);
                    }
                }
                // With createMesh, meshes are rebuilt for every group, including overlays that
                // already existed.
                if (createMesh)
                {
                    UpdateOverlayMesh(group.Uid);
                }
            }
        }

        public void ClearOverlays()
        {
            if (overlayList == null)
            {
                return;
            }
            // Keys and stale values stay in overlayList, so HasOverlays still reports true
            // afterwards.
            foreach (var kvp in overlayList)
            {
                if (kvp.Value == null)
                {
                    continue;
                }
                var meshFilter = kvp.Value.GetComponent<MeshFilter>();
                if (meshFilter != null && meshFilter.sharedMesh != null)
                {
                    meshFilter.sharedMesh.name = "released";
                    UnityUtils.DestroyObject(meshFilter.sharedMesh);
                }
                UnityUtils.DestroyGameObject(kvp.Value);
            }
        }

        public void UpdateOverlayMesh(string contentGroupUid)
        {
            GameObject gameObject;
            // A group without an overlay, or whose object is gone, is left alone.
            overlayList.TryGetValue(contentGroupUid, out gameObject);
            if (gameObject == null)
            {
                return;
            }

            var meshFilter = gameObject.GetComponent<MeshFilter>();
            if (meshFilter == null)
            {
                return;
            }
            // The old mesh is destroyed before it is replaced, so repeated updates don't leave
            // orphaned meshes behind.
            if (meshFilter.sharedMesh != null)
            {
                UnityUtils.DestroyObject(meshFilter.sharedMesh);
            }
            var mesh = new Mesh();
            mesh.name = string.Format("overlay_{0}_mesh", contentGroupUid);            
            meshFilter.sharedMesh = mesh;
            CreateOverlayMesh(meshFilter.sharedMesh, contentGroupUid);
        }

        void CreateOverlayMesh(Mesh newMesh, string contentGroupUid)
        {
            // Arrays are sized as if every tile matched: 4 vertices, 4 UVs and 6 indices per tile,
            // so an 8x8 chunk gets 256 vertices and 384 indices. Slots for tiles that don't match
            // stay zero, and their index triples of 0,0,0 draw nothing.
            var tileCount = (TileWidth * TileHeight);
            var vertices = new Vector3[tileCount * 4];
            var uvs = new Vector2[tileCount * 4];
            var triangles = new int[tileCount * 6];
            var vertexCount = 0;
            var uvCount = 0;
            var triangleIndex = 0;
            // The chunk's first tile comes from its active object's position flattened to y=0;
            // without an active object, the world origin is used.
            var pos = (SceneObject != null && SceneObject.ActiveObject != null) ? SceneObject.ActiveObject.Position : Vector3.zero;
            var tilePos = GameWorld.GetTilePosition(new Vector3(pos.x, 0.0f, pos.z));
            var du = 1.0f / TileWidth;
            var dv = 1.0f / TileHeight;
            var location = Service.Get<Location>();

            for (var y = (int)tilePos.y; y < (int)(tilePos.y + TileHeight); ++y)
            {
                for (var x = (int)tilePos.x; x < (int)(tilePos.x + TileWidth); ++x)
                {
                    var cgUid = location.ContentGroupForTile(new Vector2(x, y), true);
                    if (cgUid == contentGroupUid)
                    {
                        var index = vertexCount;
                        // Each tile is a 10x10 quad on the ground plane, so tile (3,2) spans x
                        // 30..40 and z 20..30.
                        vertices[vertexCount++] = new Vector3(x * 10.0f, 0.0f, y * 10.0f);
                        vertices[vertexCount++] = new Vector3((x + 1) * 10.0f, 0.0f, y * 10.0f);
                        vertices[vertexCount++] = new Vector3(x * 10.0f, 0.0f, (y + 1) * 10.0f);
                        vertices[vertexCount++] = new Vector3((x + 1) * 10.0f, 0.0f, (y + 1) * 10.0f);

                        // UVs run from 0 towards -1 across the chunk, using the tile index modulo
                        // the chunk size; with TileWidth 4, x=5 gives tileX 1 and u from -0.25 to
                        // -0.5.
                        var tileY = y % TileHeight;
                        var tileX = x % TileWidth;
                        
                        uvs[uvCount++] = new Vector2(-tileX * du, -tileY * dv);
                        uvs[uvCount++] = new Vector2(-(tileX + 1) * du, -tileY * dv);
                        uvs[uvCount++] = new Vector2(-tileX * du, -(tileY + 1) * dv);
                        uvs[uvCount++] = new Vector2(-(tileX + 1) * du, -(tileY + 1) * dv);

                        // Vertices 0..3 are the low-x low-z, high-x low-z, low-x high-z and high-x
                        // high-z corners; triangles (0,2,1) and (2,3,1) are clockwise seen from
                        // above, so the quad faces up.
                        triangles[triangleIndex++] = index;
                        triangles[triangleIndex++] = index + 2;
                        triangles[triangleIndex++] = index + 1;
                        triangles[triangleIndex++] = index + 2;
                        triangles[triangleIndex++] = index + 3;
                        triangles[triangleIndex++] = index + 1;
                    }
                }
            }

            newMesh.vertices = vertices;
            newMesh.uv = uvs;
            newMesh.triangles = triangles;
            newMesh.RecalculateNormals();
        }
        #endregion    
    }
}
