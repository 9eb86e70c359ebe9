// Stand-in for the Unity engine's renderers (Renderer, MeshRenderer, SkinnedMeshRenderer) and TextMesh: material slots and draw settings kept as plain state (nothing is drawn).
using System;

namespace UnityEngine.Rendering
{
	/// <summary>
	/// How a renderer casts shadows.
	/// </summary>
	public enum ShadowCastingMode
	{
		Off = 0,
		On = 1,
		TwoSided = 2,
		ShadowsOnly = 3
	}
}

namespace UnityEngine
{
	/// <summary>
	/// Base of the renderers: material slots (material/materials give this renderer its own copies on first read, as the engine does),
	/// the enabled flag and draw settings.
	/// </summary>
	public class Renderer : Component
	{
		Material[] shared = new Material[0];
		bool[] owned = new bool[0];

		/// <summary>Whether the renderer draws (plain state).</summary>
		public bool enabled = true;

		/// <summary>Shadow casting (plain state).</summary>
		public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

		/// <summary>The first shared material.</summary>
		public Material sharedMaterial
		{
			get { return shared.Length > 0 ? shared[0] : null; }
			set
			{
				if (shared.Length == 0)
				{
					shared = new Material[1];
					owned = new bool[1];
				}
				shared[0] = value;
				owned[0] = false;
			}
		}

		/// <summary>All shared materials.</summary>
		public Material[] sharedMaterials
		{
			get { return (Material[])shared.Clone(); }
			set
			{
				shared = value == null ? new Material[0] : (Material[])value.Clone();
				owned = new bool[shared.Length];
			}
		}

		/// <summary>This renderer's own first material (a copy of the shared one made on first read).</summary>
		public Material material
		{
			get
			{
				if (shared.Length == 0)
				{
					return null;
				}
				MakeOwn(0);
				return shared[0];
			}
			set
			{
				sharedMaterial = value;
				if (owned.Length > 0)
				{
					owned[0] = true;
				}
			}
		}

		/// <summary>This renderer's own materials (copies of the shared ones made on first read).</summary>
		public Material[] materials
		{
			get
			{
				for (int i = 0; i < shared.Length; i++)
				{
					MakeOwn(i);
				}
				return (Material[])shared.Clone();
			}
			set
			{
				sharedMaterials = value;
				for (int i = 0; i < owned.Length; i++)
				{
					owned[i] = true;
				}
			}
		}

		void MakeOwn(int i)
		{
			if (owned[i] || shared[i] == null)
			{
				return;
			}
			Material copy = new Material(shared[i]);
			copy.name = shared[i].name + " (Instance)";
			shared[i] = copy;
			owned[i] = true;
		}

		/// <summary>World-space bounding box: the mesh bounds of the object's MeshFilter through its transform, else a point at the position.</summary>
		public virtual Bounds bounds
		{
			get
			{
				MeshFilter mf = GetComponent<MeshFilter>();
				Mesh m = mf != null ? mf.sharedMesh : null;
				return WorldBounds(m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero));
			}
		}

		internal Bounds WorldBounds(Bounds local)
		{
			Transform t = transform;
			if (t == null)
			{
				return local;
			}
			Vector3 mn = local.min;
			Vector3 mx = local.max;
			Bounds result = new Bounds(t.TransformPoint(mn), Vector3.zero);
			for (int i = 1; i < 8; i++)
			{
				Vector3 corner = new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z);
				result.Encapsulate(t.TransformPoint(corner));
			}
			return result;
		}
	}

	/// <summary>
	/// Draws the mesh of the object's MeshFilter (nothing is drawn here).
	/// </summary>
	public class MeshRenderer : Renderer
	{
	}

	/// <summary>
	/// Draws a skinned mesh (nothing is drawn here).
	/// </summary>
	public class SkinnedMeshRenderer : Renderer
	{
		/// <summary>The mesh.</summary>
		public Mesh sharedMesh;

		/// <summary>The mesh bounds through the transform.</summary>
		public override Bounds bounds
		{
			get { return WorldBounds(sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero)); }
		}
	}

	/// <summary>
	/// Where text is placed relative to its position.
	/// </summary>
	public enum TextAnchor
	{
		UpperLeft = 0,
		UpperCenter = 1,
		UpperRight = 2,
		MiddleLeft = 3,
		MiddleCenter = 4,
		MiddleRight = 5,
		LowerLeft = 6,
		LowerCenter = 7,
		LowerRight = 8
	}

	/// <summary>
	/// How lines of text are aligned to each other.
	/// </summary>
	public enum TextAlignment
	{
		Left = 0,
		Center = 1,
		Right = 2
	}

	/// <summary>
	/// Text in the 3D world; the text and its settings are plain state.
	/// </summary>
	public class TextMesh : Component
	{
		/// <summary>The text.</summary>
		public string text = string.Empty;

		/// <summary>Font size (0: the font's default).</summary>
		public int fontSize;

		/// <summary>Placement relative to the position.</summary>
		public TextAnchor anchor = TextAnchor.UpperLeft;

		/// <summary>Alignment of lines.</summary>
		public TextAlignment alignment = TextAlignment.Left;
	}
}
