/*
 * Gives this object its own copy of its mesh whose UVs cover one randomly chosen cell of a sprite
 * grid on the texture; OnDestroy frees the copy.
 */
using UnityEngine;
using System;

public class BlanketColors : MonoBehaviour {

	Mesh cloneMesh;
	public int spritesWide=2;
	public int spritesHigh=2;

	// Use this for initialization
	void Start () {
		MeshFilter filter = GetComponent<MeshFilter>();

		cloneMesh = new Mesh();
		cloneMesh.vertices = filter.sharedMesh.vertices;
		cloneMesh.triangles = filter.sharedMesh.triangles;
		cloneMesh.normals = filter.sharedMesh.normals;
		cloneMesh.tangents = filter.sharedMesh.tangents;

		float uSpaceWide = 1.0f / (float)spritesWide;
		float uSpaceHigh = 1.0f / (float)spritesHigh;
		// Example: a 2 by 2 grid and rand 3 give column 1, row 1, so the UV window starts at (0.5,
		// 0.5).
		int rand = UnityEngine.Random.Range(0,spritesWide*spritesHigh);
		
		// uvs
		Vector2 uvShift = new Vector2((rand % spritesWide) * uSpaceWide, (rand/spritesWide) * uSpaceHigh);
		// Exactly four UVs are set, so the shared mesh must have four vertices in this corner
		// order.
		Vector2[] uvs = new Vector2[4];
		uvs[0] = uvShift + new Vector2( 0 , 0 );
		uvs[1] = uvShift + new Vector2( uSpaceWide , uSpaceHigh);
		uvs[2] = uvShift + new Vector2( uSpaceWide, 0 );
		uvs[3] = uvShift + new Vector2( 0, uSpaceHigh );
		cloneMesh.uv = uvs;
		// Assigning the copy leaves the original mesh asset unchanged for other objects that use
		// it.
		filter.sharedMesh = cloneMesh;
	}

	void OnDestroy()
	{
		Destroy(cloneMesh);
	}
}
