// Stand-in for the Unity engine's Input: mouse, touch and key state that the host sets (SetMouse, SetTouches, PressKey); Down/Up states last one frame.
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Player input, set by the host. Touches and pressed keys last for the next frame only; the mouse button stays as set.
	/// </summary>
	public static class Input
	{
		static readonly bool[] mouseHeld = new bool[3];
		static readonly bool[] mouseDown = new bool[3];
		static readonly bool[] mouseUp = new bool[3];
		static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> keysOneFrame = new HashSet<KeyCode>();
		static Touch[] currentTouches = new Touch[0];
		static bool inputSetForFrame;

		/// <summary>Mouse position in pixels (origin bottom-left).</summary>
		public static Vector3 mousePosition { get; set; }

		/// <summary>Scroll wheel delta for the frame.</summary>
		public static Vector2 mouseScrollDelta { get; set; }

		/// <summary>Number of current touches.</summary>
		public static int touchCount
		{
			get { return currentTouches.Length; }
		}

		/// <summary>Copy of the current touches.</summary>
		public static Touch[] touches
		{
			get { return (Touch[])currentTouches.Clone(); }
		}

		/// <summary>Touch by index.</summary>
		public static Touch GetTouch(int index)
		{
			return currentTouches[index];
		}

		/// <summary>True while the mouse button is held.</summary>
		public static bool GetMouseButton(int button)
		{
			return button >= 0 && button < 3 && mouseHeld[button];
		}

		/// <summary>True in the frame the mouse button went down.</summary>
		public static bool GetMouseButtonDown(int button)
		{
			return button >= 0 && button < 3 && mouseDown[button];
		}

		/// <summary>True in the frame the mouse button went up.</summary>
		public static bool GetMouseButtonUp(int button)
		{
			return button >= 0 && button < 3 && mouseUp[button];
		}

		/// <summary>True in the frame the key went down.</summary>
		public static bool GetKeyDown(KeyCode key)
		{
			return keysDown.Contains(key);
		}

		#region Host API

		/// <summary>Sets the touches reported during the next frame.</summary>
		public static void SetTouches(params Touch[] touches)
		{
			currentTouches = touches ?? new Touch[0];
			inputSetForFrame = true;
		}

		/// <summary>Presses a key for the next frame (down, held, then up after the frame).</summary>
		public static void PressKey(KeyCode key)
		{
			keysHeld.Add(key);
			keysDown.Add(key);
			keysOneFrame.Add(key);
			inputSetForFrame = true;
		}

		internal static void BeginFrame()
		{
		}

		internal static void EndFrame()
		{
			for (int i = 0; i < 3; i++)
			{
				mouseDown[i] = false;
				mouseUp[i] = false;
			}
			keysDown.Clear();
			keysUp.Clear();
			foreach (KeyCode k in keysOneFrame)
			{
				keysHeld.Remove(k);
				keysUp.Add(k);
			}
			keysOneFrame.Clear();
			currentTouches = new Touch[0];
			mouseScrollDelta = Vector2.zero;
			inputSetForFrame = false;
		}

		internal static void ResetInput()
		{
			for (int i = 0; i < 3; i++)
			{
				mouseHeld[i] = false;
				mouseDown[i] = false;
				mouseUp[i] = false;
			}
			keysHeld.Clear();
			keysDown.Clear();
			keysUp.Clear();
			keysOneFrame.Clear();
			currentTouches = new Touch[0];
			mousePosition = Vector3.zero;
			mouseScrollDelta = Vector2.zero;
			inputSetForFrame = false;
		}

		#endregion
	}

	/// <summary>
	/// One finger on the screen.
	/// </summary>
	public struct Touch
	{
		/// <summary>Finger id.</summary>
		public int fingerId { get; set; }

		/// <summary>Position in pixels.</summary>
		public Vector2 position { get; set; }

		/// <summary>Position where the touch began.</summary>
		public Vector2 rawPosition { get; set; }

		/// <summary>Movement since the last frame.</summary>
		public Vector2 deltaPosition { get; set; }

		/// <summary>Time since the last change.</summary>
		public float deltaTime { get; set; }

		/// <summary>Number of taps.</summary>
		public int tapCount { get; set; }

		/// <summary>Phase of the touch.</summary>
		public TouchPhase phase { get; set; }

		/// <summary>Pressure (1 by default semantics of the host).</summary>
		public float pressure { get; set; }

		/// <summary>Creates a touch (stand-in host helper).</summary>
		public Touch(int fingerId, Vector2 position, TouchPhase phase)
		{
			this.fingerId = fingerId;
			this.position = position;
			rawPosition = position;
			deltaPosition = Vector2.zero;
			deltaTime = 0f;
			tapCount = 1;
			this.phase = phase;
			pressure = 1f;
		}
	}

	/// <summary>
	/// Phases of a touch.
	/// </summary>
	public enum TouchPhase
	{
		Began = 0,
		Moved = 1,
		Stationary = 2,
		Ended = 3,
		Canceled = 4
	}

	/// <summary>
	/// Keys.
	/// </summary>
	public enum KeyCode
	{
		None = 0,
		Backspace = 8,
		Tab = 9,
		Clear = 12,
		Return = 13,
		Pause = 19,
		Escape = 27,
		Space = 32,
		Alpha0 = 48,
		Alpha1 = 49,
		Alpha2 = 50,
		Alpha3 = 51,
		Alpha4 = 52,
		Alpha5 = 53,
		Alpha6 = 54,
		Alpha7 = 55,
		Alpha8 = 56,
		Alpha9 = 57,
		A = 97,
		B = 98,
		C = 99,
		D = 100,
		E = 101,
		F = 102,
		G = 103,
		H = 104,
		I = 105,
		J = 106,
		K = 107,
		L = 108,
		M = 109,
		N = 110,
		O = 111,
		P = 112,
		Q = 113,
		R = 114,
		S = 115,
		T = 116,
		U = 117,
		V = 118,
		W = 119,
		X = 120,
		Y = 121,
		Z = 122,
		Delete = 127,
		UpArrow = 273,
		DownArrow = 274,
		RightArrow = 275,
		LeftArrow = 276,
		Home = 278,
		End = 279,
		F1 = 282,
		F2 = 283,
		F3 = 284,
		F4 = 285,
		F5 = 286,
		RightShift = 303,
		LeftShift = 304,
		RightControl = 305,
		LeftControl = 306,
		Menu = 319,
		Mouse0 = 323,
		Mouse1 = 324,
		Mouse2 = 325
	}
}
