// The player's hands on the world: typed taps, drags, holds, pinches, the back key and device sleep, fed to the engine stand-in's Input frame by frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Princess.Game.Cameras;
using Princess.Game.Data.Items;
using Princess.Game.World;
using Princess.Utils;
using UnityEngine;

namespace Princess.Start
{
	/// <summary>
	/// Typed world input (StartHost.Execute passes the lines it does not know): <c>tap X Y</c>, <c>drag X1 Y1 X2 Y2</c>,
	/// <c>hold X Y SECONDS</c>, <c>zoom F</c> (a pinch whose finger spread changes by F pixels, F &gt; 0 closer), <c>back</c>,
	/// <c>pause SECONDS</c> (the device sleeps that long), <c>native MESSAGE</c> (a native plugin message to Core, e.g.
	/// <c>muteMusic:true</c>) and <c>look</c> (prints the camera and the entities' screen positions). Screen positions are
	/// pixels from the bottom left. A gesture is a touch per frame, set in Input before each frame; while one runs, the next
	/// gesture line is NotYet.
	/// </summary>
	public static class WorldInput
	{
		/// <summary>Frames of a drag per 20 pixels moved (at least 2).</summary>
		const float DragPixelsPerFrame = 20f;

		static readonly Queue<Action> steps = new Queue<Action>();
		static bool hooked;
		static bool frameSet;

		/// <summary>True while a gesture still has frames to run.</summary>
		public static bool Busy
		{
			get { return frameSet || steps.Count > 0; }
		}

		/// <summary>Carries out a world line; Invalid when the verb is not one of these or its numbers do not parse.</summary>
		public static StartHost.CommandResult Execute(string verb, string text)
		{
			string[] words = (text ?? string.Empty).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (verb == "native")
			{
				// A message from the native side, as the platform plugin sends it to the Core object (e.g. muteMusic:true).
				GameObject core = GameObject.Find("Core");
				if (words.Length != 2 || core == null)
				{
					return words.Length != 2 ? StartHost.CommandResult.Invalid : StartHost.CommandResult.NotYet;
				}
				core.SendMessage("NativeEvent", words[1]);
				return StartHost.CommandResult.Done;
			}
			float[] n = new float[Math.Max(0, words.Length - 1)];
			for (int i = 1; i < words.Length; i++)
			{
				if (!float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i - 1]))
				{
					return StartHost.CommandResult.Invalid;
				}
			}
			switch (verb)
			{
				case "tap":
					return n.Length == 2 ? Gesture(Tap(new Vector2(n[0], n[1]))) : StartHost.CommandResult.Invalid;
				case "hold":
					return n.Length == 3 ? Gesture(Hold(new Vector2(n[0], n[1]), n[2])) : StartHost.CommandResult.Invalid;
				case "drag":
					return n.Length == 4 ? Gesture(Drag(new Vector2(n[0], n[1]), new Vector2(n[2], n[3]))) : StartHost.CommandResult.Invalid;
				case "zoom":
					return n.Length == 1 ? Gesture(Pinch(n[0])) : StartHost.CommandResult.Invalid;
				case "back":
					return n.Length == 0 ? Gesture(new List<Action> { () => Input.PressKey(KeyCode.Escape) }) : StartHost.CommandResult.Invalid;
				case "pause":
					if (n.Length != 1 || Busy)
					{
						return n.Length != 1 ? StartHost.CommandResult.Invalid : StartHost.CommandResult.NotYet;
					}
					Sleep(n[0]);
					return StartHost.CommandResult.Done;
				case "look":
					if (Busy)
					{
						return StartHost.CommandResult.NotYet;
					}
					UnityEngine.Debug.Log(Look());
					return StartHost.CommandResult.Done;
				default:
					return StartHost.CommandResult.Invalid;
			}
		}

		/// <summary>Forgets any gesture in progress (a new run).</summary>
		public static void Reset()
		{
			steps.Clear();
			frameSet = false;
		}

		static StartHost.CommandResult Gesture(List<Action> frames)
		{
			if (Busy)
			{
				return StartHost.CommandResult.NotYet;
			}
			if (!hooked)
			{
				hooked = true;
				EngineHost.FrameEnded += NextFrame;
			}
			foreach (Action frame in frames)
			{
				steps.Enqueue(frame);
			}
			// The first frame's input is set now; each later one when the frame before it has ended (Input clears touches then).
			NextFrame();
			return StartHost.CommandResult.Done;
		}

		static void NextFrame()
		{
			frameSet = steps.Count > 0;
			if (frameSet)
			{
				steps.Dequeue()();
			}
		}

		static Action Touches(params Touch[] touches)
		{
			return () => Input.SetTouches(touches);
		}

		static List<Action> Tap(Vector2 p)
		{
			return new List<Action> { Touches(new Touch(0, p, TouchPhase.Began)), Touches(new Touch(0, p, TouchPhase.Ended)) };
		}

		static List<Action> Hold(Vector2 p, float seconds)
		{
			List<Action> frames = new List<Action> { Touches(new Touch(0, p, TouchPhase.Began)) };
			int still = Math.Max(1, (int)Math.Ceiling(seconds / StartHost.FrameTime));
			for (int i = 0; i < still; i++)
			{
				frames.Add(Touches(new Touch(0, p, TouchPhase.Stationary)));
			}
			frames.Add(Touches(new Touch(0, p, TouchPhase.Ended)));
			return frames;
		}

		static List<Action> Drag(Vector2 from, Vector2 to)
		{
			List<Action> frames = new List<Action> { Touches(new Touch(0, from, TouchPhase.Began)) };
			int count = Math.Max(2, (int)Math.Ceiling((to - from).magnitude / DragPixelsPerFrame));
			Vector2 last = from;
			for (int i = 1; i <= count; i++)
			{
				Vector2 p = Vector2.Lerp(from, to, (float)i / count);
				Touch moved = new Touch(0, p, TouchPhase.Moved);
				moved.deltaPosition = p - last;
				last = p;
				frames.Add(Touches(moved));
			}
			// Released the frame after the last move, so the camera keeps the drag's speed (its inertia).
			frames.Add(Touches(new Touch(0, to, TouchPhase.Ended)));
			return frames;
		}

		/// <summary>
		/// Pinches with finger 1 still near the right edge and finger 0 moving along the screen's middle row, so the spread
		/// changes by pixels (in pinches of at most 900 px). Only finger 0 moves: the module reports a zoom for every
		/// finger that has started to move, each measuring the change of the whole spread. A finger starts to move 0.1 inch
		/// from where it pressed, so a small pinch goes that far out first and comes back.
		/// </summary>
		static List<Action> Pinch(float pixels)
		{
			List<Action> frames = new List<Action>();
			float y = Screen.height / 2f;
			Vector2 still = new Vector2(Screen.width - 100f, y);
			float start = 0.1f * Utilities.ScreenDpi + 8f;
			float left = pixels;
			do
			{
				float part = Math.Max(-900f, Math.Min(900f, left));
				left -= part;
				// Zooming in starts close to finger 1 and moves away; zooming out starts far from it and moves closer.
				Vector2 a = part >= 0f ? still - new Vector2(100f, 0f) : new Vector2(100f, y);
				frames.Add(Touches(new Touch(0, a, TouchPhase.Began), new Touch(1, still, TouchPhase.Began)));
				List<float> spreads = new List<float>();
				if (Math.Abs(part) <= start)
				{
					spreads.Add(part >= 0f ? start : -start);
				}
				spreads.Add(part);
				Vector2 moved = a;
				foreach (float spread in spreads)
				{
					moved = a - new Vector2(spread, 0f);
					frames.Add(Touches(new Touch(0, moved, TouchPhase.Moved), new Touch(1, still, TouchPhase.Stationary)));
				}
				frames.Add(Touches(new Touch(0, moved, TouchPhase.Ended), new Touch(1, still, TouchPhase.Ended)));
			}
			while (left != 0f);
			return frames;
		}

		/// <summary>
		/// The device sleeps: OnApplicationPause(true), the wall clock moves on by seconds (Core keeps the pause time it read
		/// from DateTime.Now, so that reading is moved back by seconds), then OnApplicationPause(false). The field is written
		/// through reflection because Core reads the system clock, not the engine's Time: the engine stand-in cannot move it,
		/// and a real sleep would take the whole pause.
		/// </summary>
		static void Sleep(float seconds)
		{
			EngineHost.Pause(true);
			Core core = UnityEngine.Object.FindObjectOfType<Core>();
			FieldInfo pausedAt = typeof(Core).GetField("lastPause", BindingFlags.Instance | BindingFlags.NonPublic);
			if (core != null && pausedAt != null)
			{
				pausedAt.SetValue(core, ((DateTime)pausedAt.GetValue(core)).AddSeconds(-seconds));
			}
			EngineHost.Pause(false);
		}

		/// <summary>The camera's aim and zoom, and each entity on screen with its screen position (where a tap picks it).</summary>
		public static string Look()
		{
			StringBuilder text = new StringBuilder();
			LocationCamera camera = Service.Get<LocationCamera>();
			Location location = Service.Get<Location>();
			if (camera == null || camera.MainCamera == null)
			{
				return "[world] no location camera";
			}
			text.AppendFormat(CultureInfo.InvariantCulture, "[world] camera aim ({0:0.#}, {1:0.#}) zoom {2:0.#}", camera.AimTarget.x, camera.AimTarget.z, camera.ZoomDistance);
			if (location == null)
			{
				return text.ToString();
			}
			text.Append(" in ").Append(location.Name);
			IEnumerable<KeyValuePair<int, Entity>> entities = location.GetEntities<EntityItem>();
			foreach (KeyValuePair<int, Entity> pair in entities ?? new KeyValuePair<int, Entity>[0])
			{
				Entity entity = pair.Value;
				if (entity == null || entity.UnityObject == null)
				{
					continue;
				}
				Vector3 screen = camera.MainCamera.WorldToScreenPoint(entity.EntityCenterWorld);
				bool onScreen = screen.z > 0f && LocationCamera.IsPointOnScreen(screen, Vector2.zero, camera.MainCamera);
				text.AppendFormat(CultureInfo.InvariantCulture, "\n[world]   {0} tile ({1},{2}) {3}", entity.UID, entity.Tile.x, entity.Tile.y,
					onScreen ? string.Format(CultureInfo.InvariantCulture, "at {0:0} {1:0}", screen.x, screen.y) : "off screen");
			}
			return text.ToString();
		}
	}
}
