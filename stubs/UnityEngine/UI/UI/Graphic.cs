// Stand-in for the Unity engine's Graphic, MaskableGraphic, VertexHelper and UIVertex: colour, rect and raycast target state, and the vertex lists OnPopulateMesh fills.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
	/// <summary>
	/// One vertex of UI geometry.
	/// </summary>
	public struct UIVertex
	{
		/// <summary>Position.</summary>
		public Vector3 position;

		/// <summary>Normal.</summary>
		public Vector3 normal;

		/// <summary>Colour.</summary>
		public Color32 color;

		/// <summary>First UV set.</summary>
		public Vector2 uv0;

		/// <summary>Second UV set.</summary>
		public Vector2 uv1;

		/// <summary>Tangent.</summary>
		public Vector4 tangent;

		/// <summary>A white vertex at the origin facing back.</summary>
		public static UIVertex simpleVert
		{
			get
			{
				UIVertex v = new UIVertex();
				v.position = Vector3.zero;
				v.normal = new Vector3(0f, 0f, -1f);
				v.color = new Color32(255, 255, 255, 255);
				v.uv0 = Vector2.zero;
				v.uv1 = Vector2.zero;
				v.tangent = new Vector4(1f, 0f, 0f, -1f);
				return v;
			}
		}
	}
}

namespace UnityEngine.UI
{
	/// <summary>
	/// Vertices and triangle indices a Graphic builds in OnPopulateMesh.
	/// </summary>
	public class VertexHelper : System.IDisposable
	{
		readonly List<UIVertex> m_Vertices = new List<UIVertex>();
		readonly List<int> m_Indices = new List<int>();

		/// <summary>An empty helper.</summary>
		public VertexHelper()
		{
		}

		/// <summary>A helper holding the vertices and triangles of a mesh.</summary>
		public VertexHelper(Mesh m)
		{
			if (m == null)
			{
				return;
			}
			Vector3[] positions = m.vertices ?? new Vector3[0];
			Color32[] colors = m.colors32;
			Vector2[] uvs = m.uv;
			for (int i = 0; i < positions.Length; i++)
			{
				UIVertex v = UIVertex.simpleVert;
				v.position = positions[i];
				if (colors != null && i < colors.Length)
				{
					v.color = colors[i];
				}
				if (uvs != null && i < uvs.Length)
				{
					v.uv0 = uvs[i];
				}
				m_Vertices.Add(v);
			}
			if (m.triangles != null)
			{
				m_Indices.AddRange(m.triangles);
			}
		}

		/// <summary>Removes every vertex and index.</summary>
		public void Clear()
		{
			m_Vertices.Clear();
			m_Indices.Clear();
		}

		/// <summary>Adds a vertex.</summary>
		public void AddVert(Vector3 position, Color32 color, Vector2 uv0, Vector2 uv1, Vector3 normal, Vector4 tangent)
		{
			UIVertex v = new UIVertex();
			v.position = position;
			v.color = color;
			v.uv0 = uv0;
			v.uv1 = uv1;
			v.normal = normal;
			v.tangent = tangent;
			m_Vertices.Add(v);
		}

		/// <summary>Adds a vertex facing back.</summary>
		public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
		{
			AddVert(position, color, uv0, Vector2.zero, new Vector3(0f, 0f, -1f), new Vector4(1f, 0f, 0f, -1f));
		}

		/// <summary>Adds a triangle by vertex indices.</summary>
		public void AddTriangle(int idx0, int idx1, int idx2)
		{
			m_Indices.Add(idx0);
			m_Indices.Add(idx1);
			m_Indices.Add(idx2);
		}

		/// <summary>Writes the vertices and triangles into a mesh.</summary>
		public void FillMesh(Mesh mesh)
		{
			mesh.Clear();
			Vector3[] positions = new Vector3[m_Vertices.Count];
			Color32[] colors = new Color32[m_Vertices.Count];
			Vector2[] uvs = new Vector2[m_Vertices.Count];
			for (int i = 0; i < m_Vertices.Count; i++)
			{
				positions[i] = m_Vertices[i].position;
				colors[i] = m_Vertices[i].color;
				uvs[i] = m_Vertices[i].uv0;
			}
			mesh.vertices = positions;
			mesh.colors32 = colors;
			mesh.uv = uvs;
			mesh.triangles = m_Indices.ToArray();
		}

		/// <summary>Releases the lists.</summary>
		public void Dispose()
		{
			Clear();
		}
	}

	/// <summary>
	/// Base of visible UI elements: colour, material, raycast target and the geometry built by
	/// OnPopulateMesh. Nothing is drawn; Rebuild fills lastVertices so the geometry can be read.
	/// </summary>
	[RequireComponent(typeof(RectTransform))]
	public abstract class Graphic : UIBehaviour
	{
		Color m_Color = Color.white;
		Material m_Material;

		/// <summary>Whether the vertices need rebuilding.</summary>
		protected bool m_VertsDirty = true;

		/// <summary>Whether the material needs rebuilding.</summary>
		protected bool m_MaterialDirty = true;

		/// <summary>Whether the layout needs rebuilding.</summary>
		protected bool m_LayoutDirty = true;

		/// <summary>Whether this graphic can be hit by event-system raycasts.</summary>
		public virtual bool raycastTarget { get; set; } = true;

		/// <summary>Base colour.</summary>
		public virtual Color color
		{
			get { return m_Color; }
			set
			{
				if (m_Color == value)
				{
					return;
				}
				m_Color = value;
				SetVerticesDirty();
			}
		}

		/// <summary>The RectTransform of the object.</summary>
		public RectTransform rectTransform
		{
			get
			{
				RectTransform rt = transform as RectTransform;
				return rt != null ? rt : GetComponent<RectTransform>();
			}
		}

		/// <summary>The nearest Canvas on this object or its parents.</summary>
		public Canvas canvas
		{
			get { return GetComponentInParent<Canvas>(); }
		}

		/// <summary>Material used when none is set.</summary>
		public virtual Material defaultMaterial
		{
			get { return null; }
		}

		/// <summary>Material of the graphic.</summary>
		public virtual Material material
		{
			get { return m_Material != null ? m_Material : defaultMaterial; }
			set
			{
				if (m_Material == value)
				{
					return;
				}
				m_Material = value;
				SetMaterialDirty();
			}
		}

		/// <summary>Texture the graphic draws.</summary>
		public virtual Texture mainTexture
		{
			get { return null; }
		}

		/// <summary>Marks everything for rebuilding.</summary>
		public virtual void SetAllDirty()
		{
			SetLayoutDirty();
			SetVerticesDirty();
			SetMaterialDirty();
		}

		/// <summary>Marks the layout for rebuilding.</summary>
		public virtual void SetLayoutDirty()
		{
			m_LayoutDirty = true;
		}

		/// <summary>Marks the vertices for rebuilding.</summary>
		public virtual void SetVerticesDirty()
		{
			m_VertsDirty = true;
		}

		/// <summary>Marks the material for rebuilding.</summary>
		public virtual void SetMaterialDirty()
		{
			m_MaterialDirty = true;
		}

		/// <summary>Fills the helper with the geometry: by default one quad over the rect in the graphic's colour.</summary>
		protected virtual void OnPopulateMesh(VertexHelper vh)
		{
			Rect r = GetPixelAdjustedRect();
			Color32 c = color;
			vh.Clear();
			vh.AddVert(new Vector3(r.x, r.y, 0f), c, new Vector2(0f, 0f));
			vh.AddVert(new Vector3(r.x, r.y + r.height, 0f), c, new Vector2(0f, 1f));
			vh.AddVert(new Vector3(r.x + r.width, r.y + r.height, 0f), c, new Vector2(1f, 1f));
			vh.AddVert(new Vector3(r.x + r.width, r.y, 0f), c, new Vector2(1f, 0f));
			vh.AddTriangle(0, 1, 2);
			vh.AddTriangle(2, 3, 0);
		}

		/// <summary>Older form that fills a Mesh directly: builds through the VertexHelper form and copies the result.</summary>
		protected virtual void OnPopulateMesh(Mesh m)
		{
			VertexHelper vh = new VertexHelper();
			OnPopulateMesh(vh);
			vh.FillMesh(m);
		}

		/// <summary>The rect of the RectTransform (no pixel snapping in the stand-in).</summary>
		public Rect GetPixelAdjustedRect()
		{
			RectTransform rt = rectTransform;
			return rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
		}

		/// <summary>Sizes the RectTransform to the natural size of the content; nothing for a plain graphic.</summary>
		public virtual void SetNativeSize()
		{
		}

		/// <summary>
		/// True when the graphic accepts a raycast at this point: every enabled ICanvasRaycastFilter
		/// on this object and its parents (up to an overriding canvas) must accept it; CanvasGroups
		/// above one with ignoreParentGroups are skipped.
		/// </summary>
		public virtual bool Raycast(Vector2 sp, Camera eventCamera)
		{
			if (!isActiveAndEnabled)
			{
				return false;
			}
			Transform t = transform;
			bool ignoreParentGroups = false;
			while (t != null)
			{
				bool stop = false;
				foreach (Component component in t.GetComponents<Component>())
				{
					Canvas c = component as Canvas;
					if (c != null && c.overrideSorting)
					{
						stop = true;
					}
					ICanvasRaycastFilter filter = component as ICanvasRaycastFilter;
					if (filter == null)
					{
						continue;
					}
					Behaviour behaviour = component as Behaviour;
					if (behaviour != null && !behaviour.enabled)
					{
						continue;
					}
					CanvasGroup group = component as CanvasGroup;
					if (group != null)
					{
						if (ignoreParentGroups)
						{
							continue;
						}
						if (group.ignoreParentGroups)
						{
							ignoreParentGroups = true;
						}
						if (!group.IsRaycastLocationValid(sp, eventCamera))
						{
							return false;
						}
					}
					else if (!filter.IsRaycastLocationValid(sp, eventCamera))
					{
						return false;
					}
				}
				if (stop)
				{
					return true;
				}
				t = t.parent;
			}
			return true;
		}

		/// <inheritdoc/>
		protected override void OnEnable()
		{
			base.OnEnable();
			SetAllDirty();
		}
	}

	/// <summary>
	/// A Graphic that masks can clip.
	/// </summary>
	public abstract class MaskableGraphic : Graphic
	{
	}
}
