// Stand-in for the Unity engine's Mesh and MeshFilter: vertex arrays and sub-mesh triangle lists kept as data, with real normal and bounds recalculation (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// A mesh: vertex attributes and one triangle list per sub-mesh. Getters return copies, as the engine does.
	/// </summary>
	public sealed class Mesh : Object
	{
		Vector3[] vertexArray = new Vector3[0];
		Vector3[] normalArray = new Vector3[0];
		Vector4[] tangentArray = new Vector4[0];
		Vector2[] uvArray = new Vector2[0];
		Vector2[] uv2Array = new Vector2[0];
		Color[] colorArray = new Color[0];
		List<int[]> subMeshes = new List<int[]> { new int[0] };
		Bounds boundsValue;
		bool readable = true;

		/// <summary>Creates an empty mesh.</summary>
		public Mesh()
		{
		}

		static T[] Copy<T>(T[] a)
		{
			return a == null ? new T[0] : (T[])a.Clone();
		}

		/// <summary>Vertex positions.</summary>
		public Vector3[] vertices
		{
			get { return Copy(vertexArray); }
			set { vertexArray = Copy(value); }
		}

		/// <summary>Vertex normals.</summary>
		public Vector3[] normals
		{
			get { return Copy(normalArray); }
			set { normalArray = Copy(value); }
		}

		/// <summary>Vertex tangents.</summary>
		public Vector4[] tangents
		{
			get { return Copy(tangentArray); }
			set { tangentArray = Copy(value); }
		}

		/// <summary>First texture coordinates.</summary>
		public Vector2[] uv
		{
			get { return Copy(uvArray); }
			set { uvArray = Copy(value); }
		}

		/// <summary>Vertex colours.</summary>
		public Color[] colors
		{
			get { return Copy(colorArray); }
			set { colorArray = Copy(value); }
		}

		/// <summary>Vertex colours as bytes.</summary>
		public Color32[] colors32
		{
			get
			{
				Color32[] result = new Color32[colorArray.Length];
				for (int i = 0; i < result.Length; i++)
				{
					result[i] = colorArray[i];
				}
				return result;
			}
			set
			{
				Color[] result = new Color[value == null ? 0 : value.Length];
				for (int i = 0; i < result.Length; i++)
				{
					result[i] = value[i];
				}
				colorArray = result;
			}
		}

		/// <summary>All triangles of all sub-meshes; setting it makes a single sub-mesh.</summary>
		public int[] triangles
		{
			get
			{
				List<int> all = new List<int>();
				foreach (int[] s in subMeshes)
				{
					all.AddRange(s);
				}
				return all.ToArray();
			}
			set
			{
				subMeshes = new List<int[]> { Copy(value) };
				RecalculateBounds();
			}
		}

		/// <summary>Number of sub-meshes; growing adds empty ones, shrinking drops the last ones.</summary>
		public int subMeshCount
		{
			get { return subMeshes.Count; }
			set
			{
				if (value < 0)
				{
					value = 0;
				}
				while (subMeshes.Count < value)
				{
					subMeshes.Add(new int[0]);
				}
				while (subMeshes.Count > value)
				{
					subMeshes.RemoveAt(subMeshes.Count - 1);
				}
			}
		}

		/// <summary>Triangles of one sub-mesh.</summary>
		public int[] GetTriangles(int submesh)
		{
			if (submesh < 0 || submesh >= subMeshes.Count)
			{
				Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
				return new int[0];
			}
			return Copy(subMeshes[submesh]);
		}

		/// <summary>Sets the triangles of one sub-mesh.</summary>
		public void SetTriangles(int[] triangles, int submesh)
		{
			SetTriangles(triangles, submesh, true);
		}

		/// <summary>Sets the triangles of one sub-mesh, optionally recalculating the bounds.</summary>
		public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
		{
			if (submesh < 0 || submesh >= subMeshes.Count)
			{
				Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
				return;
			}
			subMeshes[submesh] = Copy(triangles);
			if (calculateBounds)
			{
				RecalculateBounds();
			}
		}

		/// <summary>Bounding box of the vertices in local space.</summary>
		public Bounds bounds
		{
			get { return boundsValue; }
			set { boundsValue = value; }
		}

		/// <summary>True until UploadMeshData(true) was called.</summary>
		public bool isReadable
		{
			get { return readable; }
		}

		/// <summary>Clears vertex data and triangles.</summary>
		public void Clear()
		{
			Clear(false);
		}

		/// <summary>Clears vertex data and triangles (the vertex layout is not kept apart here).</summary>
		public void Clear(bool keepVertexLayout)
		{
			vertexArray = new Vector3[0];
			normalArray = new Vector3[0];
			tangentArray = new Vector4[0];
			uvArray = new Vector2[0];
			uv2Array = new Vector2[0];
			colorArray = new Color[0];
			subMeshes = new List<int[]> { new int[0] };
			boundsValue = new Bounds(Vector3.zero, Vector3.zero);
		}

		/// <summary>Recomputes the bounds from the vertices.</summary>
		public void RecalculateBounds()
		{
			if (vertexArray.Length == 0)
			{
				boundsValue = new Bounds(Vector3.zero, Vector3.zero);
				return;
			}
			Vector3 min = vertexArray[0];
			Vector3 max = vertexArray[0];
			foreach (Vector3 v in vertexArray)
			{
				min = Vector3.Min(min, v);
				max = Vector3.Max(max, v);
			}
			boundsValue = new Bounds((min + max) * 0.5f, max - min);
		}

		/// <summary>Recomputes vertex normals as the area-weighted sum of the normals of the triangles using each vertex.</summary>
		public void RecalculateNormals()
		{
			Vector3[] result = new Vector3[vertexArray.Length];
			foreach (int[] tris in subMeshes)
			{
				for (int i = 0; i + 2 < tris.Length; i += 3)
				{
					int a = tris[i];
					int b = tris[i + 1];
					int c = tris[i + 2];
					if (a < 0 || b < 0 || c < 0 || a >= result.Length || b >= result.Length || c >= result.Length)
					{
						continue;
					}
					Vector3 n = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
					result[a] += n;
					result[b] += n;
					result[c] += n;
				}
			}
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = result[i].normalized;
			}
			normalArray = result;
		}

		/// <summary>Sends the data to the graphics card (nothing here); with markNoLongerReadable the mesh stops being readable.</summary>
		public void UploadMeshData(bool markNoLongerReadable)
		{
			if (markNoLongerReadable)
			{
				readable = false;
			}
		}

		internal Mesh CloneMesh()
		{
			Mesh m = new Mesh();
			m.name = name;
			m.vertexArray = Copy(vertexArray);
			m.normalArray = Copy(normalArray);
			m.tangentArray = Copy(tangentArray);
			m.uvArray = Copy(uvArray);
			m.uv2Array = Copy(uv2Array);
			m.colorArray = Copy(colorArray);
			m.subMeshes = new List<int[]>();
			foreach (int[] s in subMeshes)
			{
				m.subMeshes.Add(Copy(s));
			}
			m.boundsValue = boundsValue;
			m.readable = readable;
			return m;
		}
	}

	/// <summary>
	/// Holds the mesh of a GameObject. Reading mesh gives this object its own copy of the shared mesh the first time, as the engine does.
	/// </summary>
	public sealed class MeshFilter : Component
	{
		Mesh shared;
		Mesh instance;

		/// <summary>The mesh shared with other objects.</summary>
		public Mesh sharedMesh
		{
			get { return shared; }
			set
			{
				shared = value;
				instance = null;
			}
		}

		/// <summary>This object's own mesh (a copy of the shared mesh made on first read).</summary>
		public Mesh mesh
		{
			get
			{
				if (instance != null && ReferenceEquals(instance, shared))
				{
					return instance;
				}
				if (shared == null)
				{
					shared = new Mesh();
					instance = shared;
					return instance;
				}
				instance = shared.CloneMesh();
				instance.name = shared.name + " Instance";
				shared = instance;
				return instance;
			}
			set
			{
				shared = value;
				instance = value;
			}
		}
	}
}
