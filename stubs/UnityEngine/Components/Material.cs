// Stand-in for the Unity engine's render assets (Material, Shader, Texture, Texture2D, Sprite, Font): names, sizes, pixels and named properties kept as plain data.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// A shader, known only by name. Find always answers (there are no shader files here).
	/// </summary>
	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

		Shader()
		{
		}

		/// <summary>The shader with that name (made on first request); null for an empty name.</summary>
		public static Shader Find(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			lock (known)
			{
				Shader s;
				if (!known.TryGetValue(name, out s) || s == null)
				{
					s = new Shader();
					s.name = name;
					known[name] = s;
				}
				return s;
			}
		}
	}

	/// <summary>
	/// A material: a shader and named colour, texture, float and vector properties.
	/// "_Color" and "_MainTex" always exist (color and mainTexture).
	/// </summary>
	public class Material : Object
	{
		readonly Dictionary<string, Color> colorProps = new Dictionary<string, Color>();
		readonly Dictionary<string, Texture> textureProps = new Dictionary<string, Texture>();
		readonly Dictionary<string, float> floatProps = new Dictionary<string, float>();
		readonly Dictionary<string, Vector4> vectorProps = new Dictionary<string, Vector4>();
		readonly HashSet<string> keywords = new HashSet<string>();

		/// <summary>The shader.</summary>
		public Shader shader;

		/// <summary>Render queue (-1: the shader's).</summary>
		public int renderQueue = -1;

		Material()
		{
			colorProps["_Color"] = new Color(1f, 1f, 1f, 1f);
			textureProps["_MainTex"] = null;
		}

		/// <summary>A material using a shader.</summary>
		public Material(Shader shader) : this()
		{
			this.shader = shader;
			name = shader != null ? shader.name : string.Empty;
		}

		/// <summary>A copy of a material (name, shader and properties).</summary>
		public Material(Material source) : this()
		{
			if (source == null)
			{
				return;
			}
			CopyPropertiesFromMaterial(source);
			shader = source.shader;
			renderQueue = source.renderQueue;
			name = source.name;
		}

		/// <summary>Copies the properties of another material.</summary>
		public void CopyPropertiesFromMaterial(Material source)
		{
			foreach (KeyValuePair<string, Color> p in source.colorProps)
			{
				colorProps[p.Key] = p.Value;
			}
			foreach (KeyValuePair<string, Texture> p in source.textureProps)
			{
				textureProps[p.Key] = p.Value;
			}
			foreach (KeyValuePair<string, float> p in source.floatProps)
			{
				floatProps[p.Key] = p.Value;
			}
			foreach (KeyValuePair<string, Vector4> p in source.vectorProps)
			{
				vectorProps[p.Key] = p.Value;
			}
			foreach (string k in source.keywords)
			{
				keywords.Add(k);
			}
		}

		/// <summary>The "_Color" property.</summary>
		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		/// <summary>The "_MainTex" property.</summary>
		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		/// <summary>True when the property exists (set before, or one of "_Color"/"_MainTex").</summary>
		public bool HasProperty(string name)
		{
			return name != null && (colorProps.ContainsKey(name) || textureProps.ContainsKey(name) || floatProps.ContainsKey(name) || vectorProps.ContainsKey(name));
		}

		/// <summary>A colour property (black when unset).</summary>
		public Color GetColor(string name)
		{
			Color c;
			return name != null && colorProps.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f);
		}

		/// <summary>Sets a colour property.</summary>
		public void SetColor(string name, Color value)
		{
			colorProps[name] = value;
		}

		/// <summary>A texture property (null when unset).</summary>
		public Texture GetTexture(string name)
		{
			Texture t;
			return name != null && textureProps.TryGetValue(name, out t) ? t : null;
		}

		/// <summary>Sets a texture property.</summary>
		public void SetTexture(string name, Texture value)
		{
			textureProps[name] = value;
		}
	}

	/// <summary>
	/// Pixel formats of textures.
	/// </summary>
	public enum TextureFormat
	{
		Alpha8 = 1,
		ARGB4444 = 2,
		RGB24 = 3,
		RGBA32 = 4,
		ARGB32 = 5,
		RGB565 = 7,
		DXT1 = 10,
		DXT5 = 12,
		RGBA4444 = 13,
		BGRA32 = 14,
		ETC_RGB4 = 34,
		ETC2_RGBA8 = 47
	}

	/// <summary>
	/// Base of textures: size and sampling settings.
	/// </summary>
	public class Texture : Object
	{
		internal int widthValue = 1;
		internal int heightValue = 1;

		/// <summary>Creates a 1×1 texture.</summary>
		protected Texture()
		{
		}

		/// <summary>Width in pixels.</summary>
		public int width
		{
			get { return widthValue; }
			set { widthValue = value; }
		}

		/// <summary>Height in pixels.</summary>
		public int height
		{
			get { return heightValue; }
			set { heightValue = value; }
		}
	}

	/// <summary>
	/// A texture whose pixels are kept in memory (SetPixel/GetPixel; Apply does nothing more).
	/// </summary>
	public class Texture2D : Texture
	{
		Color[] pixels;

		/// <summary>Pixel format.</summary>
		public TextureFormat format { get; private set; }

		/// <summary>Number of mip levels.</summary>
		public int mipmapCount { get; private set; }

		Texture2D() : this(1, 1)
		{
		}

		/// <summary>A texture of a size (RGBA32, with mip maps).</summary>
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
		{
		}

		/// <summary>A texture of a size, format and mip-map choice.</summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			widthValue = Math.Max(1, width);
			heightValue = Math.Max(1, height);
			this.format = format;
			mipmapCount = mipmap ? 1 + (int)Math.Floor(Math.Log(Math.Max(widthValue, heightValue), 2)) : 1;
			pixels = new Color[widthValue * heightValue];
		}

		int Index(int x, int y)
		{
			x = Math.Min(Math.Max(x, 0), widthValue - 1);
			y = Math.Min(Math.Max(y, 0), heightValue - 1);
			return y * widthValue + x;
		}

		/// <summary>Sets one pixel (coordinates are clamped to the texture).</summary>
		public void SetPixel(int x, int y, Color color)
		{
			EnsurePixels();
			pixels[Index(x, y)] = color;
		}

		/// <summary>Uploads the pixels (nothing to do here).</summary>
		public void Apply()
		{
		}

		void EnsurePixels()
		{
			if (pixels == null || pixels.Length != widthValue * heightValue)
			{
				pixels = new Color[widthValue * heightValue];
			}
		}
	}

	/// <summary>
	/// Pivot positions of sprites.
	/// </summary>
	public enum SpriteAlignment
	{
		Center = 0,
		TopLeft = 1,
		TopCenter = 2,
		TopRight = 3,
		LeftCenter = 4,
		RightCenter = 5,
		BottomLeft = 6,
		BottomCenter = 7,
		BottomRight = 8,
		Custom = 9
	}

	/// <summary>
	/// A rectangle of a texture drawn as a 2D image: rect in pixels, pivot in pixels from the rect's bottom left,
	/// and a quad mesh (vertices in world units, uv, triangles).
	/// </summary>
	public sealed class Sprite : Object
	{
		Texture2D textureValue;
		Rect rectValue = new Rect(0f, 0f, 1f, 1f);
		Vector2 pivotValue = new Vector2(0.5f, 0.5f);
		float pixelsPerUnitValue = 100f;

		Sprite()
		{
		}

		/// <summary>The texture (null for a blank placeholder).</summary>
		public Texture2D texture
		{
			get { return textureValue; }
		}

		/// <summary>The rectangle in the texture, in pixels.</summary>
		public Rect rect
		{
			get { return rectValue; }
		}

		/// <summary>The rectangle in the texture (same as rect: no packing here).</summary>
		public Rect textureRect
		{
			get { return rectValue; }
		}

		/// <summary>Offset of textureRect in rect (none here).</summary>
		public Vector2 textureRectOffset
		{
			get { return Vector2.zero; }
		}

		/// <summary>Pixels per world unit.</summary>
		public float pixelsPerUnit
		{
			get { return pixelsPerUnitValue; }
		}

		/// <summary>Bounds of the quad in world units, relative to the pivot.</summary>
		public Bounds bounds
		{
			get
			{
				float w = rectValue.width / pixelsPerUnitValue;
				float h = rectValue.height / pixelsPerUnitValue;
				Vector3 center = new Vector3(w * 0.5f - pivotValue.x / pixelsPerUnitValue, h * 0.5f - pivotValue.y / pixelsPerUnitValue, 0f);
				return new Bounds(center, new Vector3(w, h, 0.2f));
			}
		}

		/// <summary>Quad corners in world units relative to the pivot (bottom left, top left, top right, bottom right).</summary>
		public Vector2[] vertices
		{
			get
			{
				float x0 = -pivotValue.x / pixelsPerUnitValue;
				float y0 = -pivotValue.y / pixelsPerUnitValue;
				float x1 = x0 + rectValue.width / pixelsPerUnitValue;
				float y1 = y0 + rectValue.height / pixelsPerUnitValue;
				return new Vector2[] { new Vector2(x0, y0), new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(x1, y0) };
			}
		}

		/// <summary>Texture coordinates of the quad corners.</summary>
		public Vector2[] uv
		{
			get
			{
				float tw = textureValue != null ? textureValue.width : rectValue.width;
				float th = textureValue != null ? textureValue.height : rectValue.height;
				if (tw <= 0f || th <= 0f)
				{
					tw = 1f;
					th = 1f;
				}
				float u0 = rectValue.x / tw;
				float v0 = rectValue.y / th;
				float u1 = (rectValue.x + rectValue.width) / tw;
				float v1 = (rectValue.y + rectValue.height) / th;
				return new Vector2[] { new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u1, v0) };
			}
		}

		/// <summary>The two triangles of the quad.</summary>
		public ushort[] triangles
		{
			get { return new ushort[] { 0, 1, 2, 2, 3, 0 }; }
		}
	}

	/// <summary>
	/// A font asset, known by name and size.
	/// </summary>
	public class Font : Object
	{
		/// <summary>A font without a name.</summary>
		public Font()
		{
		}

		/// <summary>A font with a name.</summary>
		public Font(string name)
		{
			this.name = name;
		}

		/// <summary>The font's material (plain state).</summary>
		public Material material { get; set; }
	}
}
