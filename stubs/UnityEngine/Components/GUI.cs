// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent) and Gizmos: nothing is drawn; window bodies run; a control is pressed or typed into only by the host (GUI.Press/GUI.Type), otherwise each call returns the value passed in; GUI.Drawn records the texts drawn.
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

		/// <summary>The empty style.</summary>
		public static GUIStyle none
		{
			get { return new GUIStyle(); }
		}
	}

	/// <summary>
	/// The styles of the GUI controls (plain state).
	/// </summary>
	public class GUISkin : Object
	{
		/// <summary>Default font.</summary>
		public Font font;

		/// <summary>Box style.</summary>
		public GUIStyle box = new GUIStyle { name = "box" };

		/// <summary>Label style.</summary>
		public GUIStyle label = new GUIStyle { name = "label" };

		/// <summary>Text field style.</summary>
		public GUIStyle textField = new GUIStyle { name = "textfield" };

		/// <summary>Text area style.</summary>
		public GUIStyle textArea = new GUIStyle { name = "textarea" };

		/// <summary>Button style.</summary>
		public GUIStyle button = new GUIStyle { name = "button" };

		/// <summary>Toggle style.</summary>
		public GUIStyle toggle = new GUIStyle { name = "toggle" };

		/// <summary>Window style.</summary>
		public GUIStyle window = new GUIStyle { name = "window" };

		/// <summary>Scroll view style.</summary>
		public GUIStyle scrollView = new GUIStyle { name = "scrollview" };
	}

	/// <summary>
	/// Text, image and tooltip of a control.
	/// </summary>
	public class GUIContent
	{
		/// <summary>Text.</summary>
		public string text = string.Empty;

		/// <summary>Image.</summary>
		public Texture image;

		/// <summary>Tooltip.</summary>
		public string tooltip = string.Empty;

		/// <summary>Empty content.</summary>
		public GUIContent()
		{
		}

		/// <summary>Text content.</summary>
		public GUIContent(string text)
		{
			this.text = text;
		}

		/// <summary>Text and tooltip.</summary>
		public GUIContent(string text, string tooltip)
		{
			this.text = text;
			this.tooltip = tooltip;
		}

		/// <summary>Empty content.</summary>
		public static GUIContent none
		{
			get { return new GUIContent(); }
		}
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

		/// <summary>Tint of the GUI.</summary>
		public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

		/// <summary>Background tint of the GUI.</summary>
		public static Color backgroundColor { get; set; } = new Color(1f, 1f, 1f, 1f);

		/// <summary>Text tint of the GUI.</summary>
		public static Color contentColor { get; set; } = new Color(1f, 1f, 1f, 1f);

		/// <summary>Whether controls react.</summary>
		public static bool enabled { get; set; } = true;

		/// <summary>Draw order of the current OnGUI.</summary>
		public static int depth { get; set; }

		/// <summary>Whether the GUI changed this pass (false unless set).</summary>
		public static bool changed { get; set; }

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

		/// <summary>Draws a label (nothing here).</summary>
		public static void Label(Rect position, string text)
		{
			Record(text);
		}

		/// <summary>Draws a label with a style (nothing here).</summary>
		public static void Label(Rect position, string text, GUIStyle style)
		{
			Record(text);
		}

		/// <summary>Draws a box (nothing here).</summary>
		public static void Box(Rect position, string text)
		{
			Record(text);
		}

		/// <summary>Draws a box with a style (nothing here).</summary>
		public static void Box(Rect position, string text, GUIStyle style)
		{
			Record(text);
		}

		/// <summary>A button; pressed only by the host (Press).</summary>
		public static bool Button(Rect position, string text)
		{
			return TakePress(text);
		}

		/// <summary>A button with a style; pressed only by the host (Press).</summary>
		public static bool Button(Rect position, string text, GUIStyle style)
		{
			return TakePress(text);
		}

		/// <summary>A toggle; returns the value passed in, flipped when the host pressed it (GUI.Press).</summary>
		public static bool Toggle(Rect position, bool value, string text)
		{
			return TakePress(text) ? !value : value;
		}

		/// <summary>A text field; returns the text passed in, or what the host typed (GUI.Type).</summary>
		public static string TextField(Rect position, string text)
		{
			return TakeTyped(text);
		}

		/// <summary>Draws a texture (nothing here).</summary>
		public static void DrawTexture(Rect position, Texture image)
		{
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

		/// <summary>Makes a whole window draggable (nothing here).</summary>
		public static void DragWindow()
		{
		}

		/// <summary>Starts a group (nothing here).</summary>
		public static void BeginGroup(Rect position)
		{
		}

		/// <summary>Ends a group (nothing here).</summary>
		public static void EndGroup()
		{
		}

		/// <summary>Moves keyboard focus (nothing here).</summary>
		public static void FocusControl(string name)
		{
		}

		/// <summary>Names the next control (nothing here).</summary>
		public static void SetNextControlName(string name)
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

		/// <summary>Draws a label with a style (recorded in GUI.Drawn).</summary>
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
		{
			GUI.Record(text);
		}

		/// <summary>Draws a label with an image (nothing here).</summary>
		public static void Label(Texture image, params GUILayoutOption[] options)
		{
		}

		/// <summary>Draws a box (recorded in GUI.Drawn).</summary>
		public static void Box(string text, params GUILayoutOption[] options)
		{
			GUI.Record(text);
		}

		/// <summary>A button; pressed only by the host (GUI.Press).</summary>
		public static bool Button(string text, params GUILayoutOption[] options)
		{
			return GUI.TakePress(text);
		}

		/// <summary>A button with a style; pressed only by the host (GUI.Press).</summary>
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
		{
			return GUI.TakePress(text);
		}

		/// <summary>A repeating button; pressed only by the host (GUI.Press).</summary>
		public static bool RepeatButton(string text, params GUILayoutOption[] options)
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

		/// <summary>A text field with a length limit; returns the text passed in, or what the host typed (GUI.Type).</summary>
		public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
		{
			return GUI.TakeTyped(text);
		}

		/// <summary>A text area; returns the text passed in.</summary>
		public static string TextArea(string text, params GUILayoutOption[] options)
		{
			return text;
		}

		/// <summary>A slider; returns the value passed in.</summary>
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
		{
			return value;
		}

		/// <summary>A row of buttons; returns the selection passed in, or the entry the host pressed (GUI.Press).</summary>
		public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
		{
			return GUI.TakeSelection(selected, texts);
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

		/// <summary>Flexible space (nothing here).</summary>
		public static void FlexibleSpace()
		{
		}

		/// <summary>Starts a row (nothing here).</summary>
		public static void BeginHorizontal(params GUILayoutOption[] options)
		{
		}

		/// <summary>Starts a row with a style (nothing here).</summary>
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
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

		/// <summary>Starts a fixed area (nothing here).</summary>
		public static void BeginArea(Rect screenRect)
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

		/// <summary>Starts a scroll view with a style; returns the scroll position passed in.</summary>
		public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options)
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

		/// <summary>Fixed height.</summary>
		public static GUILayoutOption Height(float height)
		{
			return new GUILayoutOption("Height", height);
		}

		/// <summary>Minimum width.</summary>
		public static GUILayoutOption MinWidth(float minWidth)
		{
			return new GUILayoutOption("MinWidth", minWidth);
		}

		/// <summary>Minimum height.</summary>
		public static GUILayoutOption MinHeight(float minHeight)
		{
			return new GUILayoutOption("MinHeight", minHeight);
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

		/// <summary>Whether the control widens.</summary>
		public static GUILayoutOption ExpandWidth(bool expand)
		{
			return new GUILayoutOption("ExpandWidth", expand);
		}

		/// <summary>Whether the control grows taller.</summary>
		public static GUILayoutOption ExpandHeight(bool expand)
		{
			return new GUILayoutOption("ExpandHeight", expand);
		}
	}

	/// <summary>
	/// Editor gizmo drawing (nothing is drawn).
	/// </summary>
	public static class Gizmos
	{
		/// <summary>Colour of the next gizmos.</summary>
		public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

		/// <summary>Transform of the next gizmos.</summary>
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

		/// <summary>Draws a line (nothing here).</summary>
		public static void DrawLine(Vector3 from, Vector3 to)
		{
		}

		/// <summary>Draws a ray (nothing here).</summary>
		public static void DrawRay(Vector3 from, Vector3 direction)
		{
		}

		/// <summary>Draws a ray (nothing here).</summary>
		public static void DrawRay(Ray r)
		{
		}

		/// <summary>Draws a solid box (nothing here).</summary>
		public static void DrawCube(Vector3 center, Vector3 size)
		{
		}

		/// <summary>Draws a wire box (nothing here).</summary>
		public static void DrawWireCube(Vector3 center, Vector3 size)
		{
		}

		/// <summary>Draws a solid sphere (nothing here).</summary>
		public static void DrawSphere(Vector3 center, float radius)
		{
		}

		/// <summary>Draws a wire sphere (nothing here).</summary>
		public static void DrawWireSphere(Vector3 center, float radius)
		{
		}

		/// <summary>Draws an icon (nothing here).</summary>
		public static void DrawIcon(Vector3 center, string name)
		{
		}
	}
}
