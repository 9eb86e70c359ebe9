// Stand-in for the Unity engine's Image, RawImage and Text: the sprite, texture and text state the game sets and reads.
using UnityEngine.Sprites;

namespace UnityEngine.UI
{
	/// <summary>
	/// Shows a sprite.
	/// </summary>
	public class Image : MaskableGraphic
	{
		/// <summary>How the sprite fills the rect.</summary>
		public enum Type
		{
			Simple,
			Sliced,
			Tiled,
			Filled
		}

		Sprite m_Sprite;
		Sprite m_OverrideSprite;
		Type m_Type = Type.Simple;
		bool m_PreserveAspect;
		float m_FillAmount = 1f;

		/// <summary>The sprite shown.</summary>
		public Sprite sprite
		{
			get { return m_Sprite; }
			set
			{
				if (m_Sprite == value)
				{
					return;
				}
				m_Sprite = value;
				SetAllDirty();
			}
		}

		/// <summary>A sprite shown instead of sprite; reading it gives sprite when none is set.</summary>
		public Sprite overrideSprite
		{
			get { return m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; }
			set
			{
				if (m_OverrideSprite == value)
				{
					return;
				}
				m_OverrideSprite = value;
				SetAllDirty();
			}
		}

		/// <summary>How the sprite fills the rect.</summary>
		public Type type
		{
			get { return m_Type; }
			set
			{
				if (m_Type == value)
				{
					return;
				}
				m_Type = value;
				SetVerticesDirty();
			}
		}

		/// <summary>Whether the sprite keeps its aspect ratio.</summary>
		public bool preserveAspect
		{
			get { return m_PreserveAspect; }
			set
			{
				if (m_PreserveAspect == value)
				{
					return;
				}
				m_PreserveAspect = value;
				SetVerticesDirty();
			}
		}

		/// <summary>Filled part, clamped to 0..1.</summary>
		public float fillAmount
		{
			get { return m_FillAmount; }
			set
			{
				float clamped = Mathf.Clamp01(value);
				if (m_FillAmount == clamped)
				{
					return;
				}
				m_FillAmount = clamped;
				SetVerticesDirty();
			}
		}

		/// <summary>Sprite pixels per UI unit.</summary>
		public float pixelsPerUnit
		{
			get
			{
				Sprite s = overrideSprite;
				float spritePixelsPerUnit = s != null && s.pixelsPerUnit > 0f ? s.pixelsPerUnit : 100f;
				Canvas c = canvas;
				float reference = c != null ? c.referencePixelsPerUnit : 100f;
				return spritePixelsPerUnit / reference;
			}
		}

		/// <inheritdoc/>
		public override Texture mainTexture
		{
			get
			{
				Sprite s = overrideSprite;
				if (s != null)
				{
					return s.texture;
				}
				Material m = material;
				return m != null ? m.mainTexture : null;
			}
		}

		/// <summary>Sizes the RectTransform to the sprite's pixel size.</summary>
		public override void SetNativeSize()
		{
			Sprite s = overrideSprite;
			RectTransform rt = rectTransform;
			if (s == null || rt == null)
			{
				return;
			}
			float ppu = pixelsPerUnit;
			float w = s.rect.width / ppu;
			float h = s.rect.height / ppu;
			rt.anchorMax = rt.anchorMin;
			rt.sizeDelta = new Vector2(w, h);
			SetAllDirty();
		}

		/// <summary>A quad over the drawn area (the rect, fitted to the sprite when preserveAspect is set, less sprite padding).</summary>
		protected override void OnPopulateMesh(VertexHelper toFill)
		{
			Sprite s = overrideSprite;
			if (s == null)
			{
				base.OnPopulateMesh(toFill);
				return;
			}
			Vector4 v = GetDrawingDimensions(preserveAspect && m_Type == Type.Simple);
			Vector4 uv = DataUtility.GetOuterUV(s);
			Color32 c = color;
			toFill.Clear();
			toFill.AddVert(new Vector3(v.x, v.y, 0f), c, new Vector2(uv.x, uv.y));
			toFill.AddVert(new Vector3(v.x, v.w, 0f), c, new Vector2(uv.x, uv.w));
			toFill.AddVert(new Vector3(v.z, v.w, 0f), c, new Vector2(uv.z, uv.w));
			toFill.AddVert(new Vector3(v.z, v.y, 0f), c, new Vector2(uv.z, uv.y));
			toFill.AddTriangle(0, 1, 2);
			toFill.AddTriangle(2, 3, 0);
		}

		Vector4 GetDrawingDimensions(bool shouldPreserveAspect)
		{
			Sprite s = overrideSprite;
			Vector4 padding = DataUtility.GetPadding(s);
			Vector2 size = new Vector2(s.rect.width, s.rect.height);
			Rect r = GetPixelAdjustedRect();
			float spriteW = Mathf.Max(1f, Mathf.Round(size.x));
			float spriteH = Mathf.Max(1f, Mathf.Round(size.y));
			Vector4 v = new Vector4(padding.x / spriteW, padding.y / spriteH, (spriteW - padding.z) / spriteW, (spriteH - padding.w) / spriteH);
			if (shouldPreserveAspect && size.sqrMagnitude > 0f && r.height > 0f)
			{
				float spriteRatio = size.x / size.y;
				float rectRatio = r.width / r.height;
				Vector2 pivot = rectTransform.pivot;
				if (spriteRatio > rectRatio)
				{
					float oldHeight = r.height;
					r.height = r.width * (1f / spriteRatio);
					r.y += (oldHeight - r.height) * pivot.y;
				}
				else
				{
					float oldWidth = r.width;
					r.width = r.height * spriteRatio;
					r.x += (oldWidth - r.width) * pivot.x;
				}
			}
			return new Vector4(r.x + r.width * v.x, r.y + r.height * v.y, r.x + r.width * v.z, r.y + r.height * v.w);
		}
	}

	/// <summary>
	/// Shows a texture.
	/// </summary>
	public class RawImage : MaskableGraphic
	{
		Texture m_Texture;
		Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

		/// <summary>The texture shown.</summary>
		public Texture texture
		{
			get { return m_Texture; }
			set
			{
				if (m_Texture == value)
				{
					return;
				}
				m_Texture = value;
				SetVerticesDirty();
				SetMaterialDirty();
			}
		}

		/// <inheritdoc/>
		public override Texture mainTexture
		{
			get { return m_Texture; }
		}

		/// <summary>Sizes the RectTransform to the shown part of the texture.</summary>
		public override void SetNativeSize()
		{
			RectTransform rt = rectTransform;
			if (m_Texture == null || rt == null)
			{
				return;
			}
			rt.anchorMax = rt.anchorMin;
			rt.sizeDelta = new Vector2(m_Texture.width * m_UVRect.width, m_Texture.height * m_UVRect.height);
		}
	}

	/// <summary>
	/// Shows a string.
	/// </summary>
	public class Text : MaskableGraphic
	{
		string m_Text = string.Empty;
		int m_FontSize = 14;

		/// <summary>The string shown; null reads back as empty.</summary>
		public virtual string text
		{
			get { return m_Text; }
			set
			{
				string v = value ?? string.Empty;
				if (m_Text == v)
				{
					return;
				}
				m_Text = v;
				SetVerticesDirty();
				SetLayoutDirty();
			}
		}

		/// <summary>The font.</summary>
		public Font font { get; set; }

		/// <summary>Font size in points.</summary>
		public int fontSize
		{
			get { return m_FontSize; }
			set
			{
				if (m_FontSize == value)
				{
					return;
				}
				m_FontSize = value;
				SetVerticesDirty();
				SetLayoutDirty();
			}
		}

		/// <inheritdoc/>
		public override Texture mainTexture
		{
			get
			{
				Font f = font;
				return f != null && f.material != null ? f.material.mainTexture : null;
			}
		}
	}
}

namespace UnityEngine
{
}
