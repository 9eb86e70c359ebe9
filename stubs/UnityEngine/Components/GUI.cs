// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin): nothing is drawn; window bodies run; a control is pressed or typed into only by the host (GUI.Press/GUI.Type), otherwise each call returns the value passed in; GUI.Drawn records the texts drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Colours and background of a style in one state.
	/// </summary>
	public class GUIStyleState
	{
		/// <summary>Text colour.</summary>
		public Color textColor = new Color(0f, 0f, 0f, 1f);

		/// <summary>Background texture.</summary>
		public Texture2D background;
	}

	/// <summary>
	/// Margins and paddings of a style.
	/// </summary>
	public class RectOffset
	{
		/// <summary>Left edge.</summary>
		public int left;

		/// <summary>Right edge.</summary>
		public int right;

		/// <summary>Top edge.</summary>
		public int top;

		/// <summary>Bottom edge.</summary>
		public int bottom;

		/// <summary>All zero.</summary>
		public RectOffset()
		{
		}

		/// <summary>Given edges.</summary>
		public RectOffset(int left, int right, int top, int bottom)
		{
			this.left = left;
			this.right = right;
			this.top = top;
			this.bottom = bottom;
		}

		/// <summary>left + right.</summary>
		public int horizontal
		{
			get { return left + right; }
		}

		/// <summary>top + bottom.</summary>
		public int vertical
		{
			get { return top + bottom; }
		}
	}

	/// <summary>
	/// Look of a GUI control (plain state).
	/// </summary>
	public class GUIStyle
	{
		/// <summary>Name of the style.</summary>
		public string name = string.Empty;

		/// <summary>Normal state.</summary>
		public GUIStyleState normal = new GUIStyleState();

		/// <summary>Hover state.</summary>
		public GUIStyleState hover = new GUIStyleState();

		/// <summary>Pressed state.</summary>
		public GUIStyleState active = new GUIStyleState();

		/// <summary>Focused state.</summary>
		public GUIStyleState focused = new GUIStyleState();

		/// <summary>Font size (0: default).</summary>
		public int fontSize;

		/// <summary>Font.</summary>
		public Font font;

		/// <summary>Text placement.</summary>
		public TextAnchor alignment = TextAnchor.UpperLeft;

		/// <summary>Whether text wraps.</summary>
		public bool wordWrap;

		/// <summary>Whether rich text tags are read.</summary>
		public bool richText = true;

		/// <summary>Fixed width (0: none).</summary>
		public float fixedWidth;

		/// <summary>Fixed height (0: none).</summary>
		public float fixedHeight;

		/// <summary>Whether the control stretches horizontally.</summary>
		public bool stretchWidth = true;

		/// <summary>Whether the control stretches vertically.</summary>
		public bool stretchHeight;

		/// <summary>Padding.</summary>
		public RectOffset padding = new RectOffset();

		/// <summary>Margin.</summary>
		public RectOffset margin = new RectOffset();

		/// <summary>Border.</summary>
		public RectOffset border = new RectOffset();

		/// <summary>A blank style.</summary>
		public GUIStyle()
		{
		}

		/// <summary>A copy of another style.</summary>
		public GUIStyle(GUIStyle other)
		{
			if (other == null)
			{
				return;
			}
			name = other.name;
			normal = CopyState(other.normal);
			hover = CopyState(other.hover);
			active = CopyState(other.active);
			focused = CopyState(other.focused);
			fontSize = other.fontSize;
			font = other.font;
			alignment = other.alignment;
			wordWrap = other.wordWrap;
			richText = other.richText;
			fixedWidth = other.fixedWidth;
			fixedHeight = other.fixedHeight;
			stretchWidth = other.stretchWidth;
			stretchHeight = other.stretchHeight;
			padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
			margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
			border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
		}

		static GUIStyleState CopyState(GUIStyleState s)
		{
			GUIStyleState c = new GUIStyleState();
			if (s != null)
			{
				c.textColor = s.textColor;
				c.background = s.background;
			}
			return c;
		}

		/// <summary>A style named by a string (a blank style with that name).</summary>
		public static implicit operator GUIStyle(string str)
		{
			GUIStyle s = new GUIStyle();
			s.name = str ?? string.Empty;
			return s;
		}
	}

	/// <summary>
	/// The styles of the GUI controls (plain state).
	/// </summary>
	public class GUISkin : Object
	{
		/// <summary>Label style.</summary>
		public GUIStyle label = new GUIStyle { name = "label" };

		/// <summary>Text field style.</summary>
		public GUIStyle textField = new GUIStyle { name = "textfield" };

		/// <summary>Button style.</summary>
		public GUIStyle button = new GUIStyle { name = "button" };
	}

	/// <summary>
	/// A layout option (width, height, …) passed to GUILayout controls (plain state).
	/// </summary>
	public sealed class GUILayoutOption
	{
		internal readonly string kind;
		internal readonly object value;

		internal GUILayoutOption(string kind, object value)
		{
			this.kind = kind;
			this.value = value;
		}
	}

	/// <summary>
	/// Immediate-mode GUI with fixed rectangles. Nothing is drawn: texts are recorded in Drawn, window bodies run, and a control changes only when the host presses or types into it.
	/// </summary>
	public static class GUI
	{
		static GUISkin skinValue;
		static readonly List<string> drawn = new List<string>();
		static int drawnFrame = -1;
		static string pressed;
		static string typed;

		static GUI()
		{
			EngineHost.Resetting += () =>
			{
				drawn.Clear();
				pressed = null;
				typed = null;
			};
		}

		/// <summary>Host side (not a Unity API): the texts of the labels, boxes, buttons, toggles, grid entries and window titles drawn in the latest frame that drew any.</summary>
		public static IList<string> Drawn
		{
			get { return drawn; }
		}

		/// <summary>Host side (not a Unity API): the next button, toggle or grid entry drawn with this text is pressed once (a button returns true, a toggle flips, a grid or toolbar selects it).</summary>
		public static void Press(string text)
		{
			pressed = text;
		}

		/// <summary>Host side (not a Unity API): the next text field drawn returns this text, once.</summary>
		public static void Type(string text)
		{
			typed = text;
		}

		internal static void Record(string text)
		{
			if (Time.frameCount != drawnFrame)
			{
				drawn.Clear();
				drawnFrame = Time.frameCount;
			}
			drawn.Add(text ?? string.Empty);
		}

		internal static bool TakePress(string text)
		{
			Record(text);
			if (pressed == null || pressed != text)
			{
				return false;
			}
			pressed = null;
			return true;
		}

		internal static string TakeTyped(string text)
		{
			string result = typed ?? text;
			typed = null;
			Record(result);
			return result;
		}

		internal static int TakeSelection(int selected, string[] texts)
		{
			int result = selected;
			for (int i = 0; texts != null && i < texts.Length; i++)
			{
				if (TakePress(texts[i]))
				{
					result = i;
				}
			}
			return result;
		}

		/// <summary>Body of a window.</summary>
		public delegate void WindowFunction(int id);

		/// <summary>Transform applied to the GUI.</summary>
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

		/// <summary>The skin in use (one shared skin is made on first use).</summary>
		public static GUISkin skin
		{
			get
			{
				if (skinValue == null)
				{
					skinValue = new GUISkin();
					skinValue.name = "GameSkin";
				}
				return skinValue;
			}
			set { skinValue = value; }
		}

		/// <summary>A window: runs its body and returns the rectangle unchanged.</summary>
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
		{
			Record(text);
			if (func != null)
			{
				func(id);
			}
			return clientRect;
		}

		/// <summary>Makes a window draggable by a strip (nothing here).</summary>
		public static void DragWindow(Rect position)
		{
		}
	}

	/// <summary>
	/// Immediate-mode GUI with automatic layout. Nothing is drawn: texts are recorded in GUI.Drawn, window bodies run, and a control changes only when the host presses or types into it (GUI.Press, GUI.Type).
	/// </summary>
	public static class GUILayout
	{
		/// <summary>Draws a label (recorded in GUI.Drawn).</summary>
		public static void Label(string text, params GUILayoutOption[] options)
		{
			GUI.Record(text);
		}

		/// <summary>A button; pressed only by the host (GUI.Press).</summary>
		public static bool Button(string text, params GUILayoutOption[] options)
		{
			return GUI.TakePress(text);
		}

		/// <summary>A toggle; returns the value passed in, flipped when the host pressed it (GUI.Press).</summary>
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
		{
			return GUI.TakePress(text) ? !value : value;
		}

		/// <summary>A text field; returns the text passed in, or what the host typed (GUI.Type).</summary>
		public static string TextField(string text, params GUILayoutOption[] options)
		{
			return GUI.TakeTyped(text);
		}

		/// <summary>A grid of buttons; returns the selection passed in, or the entry the host pressed (GUI.Press).</summary>
		public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
		{
			return GUI.TakeSelection(selected, texts);
		}

		/// <summary>Fixed space (nothing here).</summary>
		public static void Space(float pixels)
		{
		}

		/// <summary>Starts a row (nothing here).</summary>
		public static void BeginHorizontal(params GUILayoutOption[] options)
		{
		}

		/// <summary>Ends a row (nothing here).</summary>
		public static void EndHorizontal()
		{
		}

		/// <summary>Starts a column (nothing here).</summary>
		public static void BeginVertical(params GUILayoutOption[] options)
		{
		}

		/// <summary>Starts a column with a style (nothing here).</summary>
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
		{
		}

		/// <summary>Ends a column (nothing here).</summary>
		public static void EndVertical()
		{
		}

		/// <summary>Starts a fixed area with a style (nothing here).</summary>
		public static void BeginArea(Rect screenRect, GUIStyle style)
		{
		}

		/// <summary>Ends a fixed area (nothing here).</summary>
		public static void EndArea()
		{
		}

		/// <summary>Starts a scroll view; returns the scroll position passed in.</summary>
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
		{
			return scrollPosition;
		}

		/// <summary>Ends a scroll view (nothing here).</summary>
		public static void EndScrollView()
		{
		}

		/// <summary>A window: runs its body and returns the rectangle unchanged.</summary>
		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
		{
			return GUI.Window(id, screenRect, func, text);
		}

		/// <summary>Fixed width.</summary>
		public static GUILayoutOption Width(float width)
		{
			return new GUILayoutOption("Width", width);
		}

		/// <summary>Maximum width.</summary>
		public static GUILayoutOption MaxWidth(float maxWidth)
		{
			return new GUILayoutOption("MaxWidth", maxWidth);
		}

		/// <summary>Maximum height.</summary>
		public static GUILayoutOption MaxHeight(float maxHeight)
		{
			return new GUILayoutOption("MaxHeight", maxHeight);
		}
	}
}
