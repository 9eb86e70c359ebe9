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

		/// <summary>Id of a property name.</summary>
		public static int PropertyToID(string name)
		{
			return Animator.StringToHash(name);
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

		/// <summary>A float property (0 when unset).</summary>
		public float GetFloat(string name)
		{
			float f;
			return name != null && floatProps.TryGetValue(name, out f) ? f : 0f;
		}

		/// <summary>Sets a float property.</summary>
		public void SetFloat(string name, float value)
		{
			floatProps[name] = value;
		}

		/// <summary>An int property (a float property rounded).</summary>
		public int GetInt(string name)
		{
			return (int)Math.Round(GetFloat(name));
		}

		/// <summary>Sets an int property (kept as a float).</summary>
		public void SetInt(string name, int value)
		{
			SetFloat(name, value);
		}

		/// <summary>A vector property (zero when unset).</summary>
		public Vector4 GetVector(string name)
		{
			Vector4 v;
			return name != null && vectorProps.TryGetValue(name, out v) ? v : new Vector4(0f, 0f, 0f, 0f);
		}

		/// <summary>Sets a vector property.</summary>
		public void SetVector(string name, Vector4 value)
		{
			vectorProps[name] = value;
		}

		/// <summary>Turns a shader keyword on.</summary>
		public void EnableKeyword(string keyword)
		{
			keywords.Add(keyword);
		}

		/// <summary>Turns a shader keyword off.</summary>
		public void DisableKeyword(string keyword)
		{
			keywords.Remove(keyword);
		}

		/// <summary>True when a shader keyword is on.</summary>
		public bool IsKeywordEnabled(string keyword)
		{
			return keywords.Contains(keyword);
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
	/// Wrap mode of textures (plain state).
	/// </summary>
	public enum TextureWrapMode
	{
		Repeat = 0,
		Clamp = 1
	}

	/// <summary>
	/// Filter mode of textures (plain state).
	/// </summary>
	public enum FilterMode
	{
		Point = 0,
		Bilinear = 1,
		Trilinear = 2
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

		/// <summary>Wrap mode (plain state).</summary>
		public TextureWrapMode wrapMode { get; set; }

		/// <summary>Filter mode (plain state).</summary>
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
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

		/// <summary>One pixel (coordinates are clamped to the texture).</summary>
		public Color GetPixel(int x, int y)
		{
			EnsurePixels();
			return pixels[Index(x, y)];
		}

		/// <summary>All pixels, row by row from the bottom.</summary>
		public Color[] GetPixels()
		{
			EnsurePixels();
			return (Color[])pixels.Clone();
		}

		/// <summary>Sets all pixels, row by row from the bottom.</summary>
		public void SetPixels(Color[] colors)
		{
			EnsurePixels();
			if (colors == null || colors.Length != pixels.Length)
			{
				throw new ArgumentException("Array size must be at least width*height");
			}
			pixels = (Color[])colors.Clone();
		}

		/// <summary>Uploads the pixels (nothing to do here).</summary>
		public void Apply()
		{
		}

		/// <summary>Uploads the pixels (nothing to do here).</summary>
		public void Apply(bool updateMipmaps)
		{
		}

		/// <summary>Uploads the pixels (nothing to do here).</summary>
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
		{
		}

		/// <summary>Changes the size; the pixels are cleared.</summary>
		public bool Resize(int width, int height)
		{
			widthValue = Math.Max(1, width);
			heightValue = Math.Max(1, height);
			pixels = new Color[widthValue * heightValue];
			return true;
		}

		/// <summary>Reads the size of PNG or JPEG data (pixels are not decoded; they are left blank); false for other data.</summary>
		public bool LoadImage(byte[] data)
		{
			int w;
			int h;
			if (!ImageSize(data, out w, out h))
			{
				return false;
			}
			Resize(w, h);
			return true;
		}

		static bool ImageSize(byte[] d, out int w, out int h)
		{
			w = 0;
			h = 0;
			if (d == null)
			{
				return false;
			}
			if (d.Length >= 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
			{
				w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
				h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
				return w > 0 && h > 0;
			}
			if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
			{
				int i = 2;
				while (i + 9 < d.Length)
				{
					if (d[i] != 0xFF)
					{
						i++;
						continue;
					}
					byte marker = d[i + 1];
					int len = (d[i + 2] << 8) | d[i + 3];
					if (marker >= 0xC0 && marker <= 0xC3)
					{
						h = (d[i + 5] << 8) | d[i + 6];
						w = (d[i + 7] << 8) | d[i + 8];
						return w > 0 && h > 0;
					}
					i += 2 + len;
				}
			}
			return false;
		}

		void EnsurePixels()
		{
			if (pixels == null || pixels.Length != widthValue * heightValue)
			{
				pixels = new Color[widthValue * heightValue];
			}
		}

		/// <summary>A plain white 4×4 texture.</summary>
		public static Texture2D whiteTexture
		{
			get
			{
				Texture2D t = new Texture2D(4, 4);
				for (int i = 0; i < t.pixels.Length; i++)
				{
					t.pixels[i] = new Color(1f, 1f, 1f, 1f);
				}
				return t;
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
	/// Mesh type of generated sprites.
	/// </summary>
	public enum SpriteMeshType
	{
		FullRect = 0,
		Tight = 1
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
		Vector4 borderValue;

		Sprite()
		{
		}

		/// <summary>A sprite over part of a texture; pivot is normalised (0..1) within the rect.</summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
		{
			return Create(texture, rect, pivot, 100f);
		}

		/// <summary>A sprite over part of a texture, with a pixels-per-unit scale.</summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
		{
			return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));
		}

		/// <summary>A sprite over part of a texture, with all settings.</summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
		{
			Sprite s = new Sprite();
			s.textureValue = texture;
			s.rectValue = rect;
			s.pivotValue = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
			s.pixelsPerUnitValue = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
			s.borderValue = border;
			s.name = texture != null ? texture.name : string.Empty;
			return s;
		}

		/// <summary>The texture (null for a blank placeholder).</summary>
		public Texture2D texture
		{
			get { return textureValue; }
		}

		/// <summary>The texture drawn with the sprite's alpha (none here).</summary>
		public Texture2D associatedAlphaSplitTexture
		{
			get { return null; }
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

		/// <summary>Pivot in pixels from the rect's bottom left.</summary>
		public Vector2 pivot
		{
			get { return pivotValue; }
		}

		/// <summary>Pixels per world unit.</summary>
		public float pixelsPerUnit
		{
			get { return pixelsPerUnitValue; }
		}

		/// <summary>Nine-slice borders (left, bottom, right, top) in pixels.</summary>
		public Vector4 border
		{
			get { return borderValue; }
		}

		/// <summary>Whether the sprite is packed in an atlas (never here).</summary>
		public bool packed
		{
			get { return false; }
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

		/// <summary>Default size (plain state).</summary>
		public int fontSize { get; set; } = 16;

		/// <summary>Whether the font is generated at run time (always true here).</summary>
		public bool dynamic
		{
			get { return true; }
		}

		/// <summary>The font's material (plain state).</summary>
		public Material material { get; set; }
	}
}
