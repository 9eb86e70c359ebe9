// The game's scene as code: the objects Unity creates when it opens the scene (the UXSystem root and the object with Core).
using System;
using System.Reflection;
using Princess.Game.UserInput;
using Princess.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Princess.Start
{
	/// <summary>
	/// Builds the scene's objects: the <c>UXSystem</c> root that UXCamera and ScreenManager look up by name
	/// (Canvas + RectTransform, child <c>UICamera</c> with a Camera, <c>EventSystem</c> with the game's input
	/// module, and <c>Layers/{Game,HUD,Window,TutorialShroud,Tutorial,Settings,Loading,Error}</c> each with a
	/// UXLayer), then the object holding <c>Core</c> (or the Core subclass asked for), whose Awake starts the game, and the tester menu <c>ServerOverrideMenu</c>.
	/// </summary>
	public static class StartScene
	{
		/// <summary>The layer children of UXSystem/Layers, in depth order.</summary>
		public static readonly string[] LayerNames = { "Game", "HUD", "Window", "TutorialShroud", "Tutorial", "Settings", "Loading", "Error" };

		/// <summary>Finds the Core type by name ("Core", "IntegrationCore", a full name …); null when unknown or not a Core.</summary>
		public static Type FindCoreType(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return typeof(Core);
			}
			foreach (Type t in typeof(Core).Assembly.GetTypes())
			{
				if ((t.Name == name || t.FullName == name) && typeof(Core).IsAssignableFrom(t) && !t.IsAbstract)
				{
					return t;
				}
			}
			return null;
		}

		/// <summary>Creates the scene's objects; returns the object holding the Core component (already awake).</summary>
		public static GameObject Build(Type coreType)
		{
			BuildUXSystem();
			GameObject core = new GameObject("Core");
			core.AddComponent(coreType ?? typeof(Core));
			core.AddComponent<ServerOverrideMenu>();
			return core;
		}

		/// <summary>Creates the UXSystem root and its children.</summary>
		public static GameObject BuildUXSystem()
		{
			GameObject root = new GameObject("UXSystem");
			// The overlay canvas covers the screen (its world units are pixels); the UI camera sees it pixel for pixel.
			RectTransform canvasRect = root.AddComponent<RectTransform>();
			canvasRect.sizeDelta = new Vector2(Screen.width, Screen.height);
			canvasRect.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
			root.AddComponent<Canvas>();
			root.AddComponent<GraphicRaycaster>();

			GameObject uiCamera = new GameObject("UICamera");
			uiCamera.transform.SetParent(root.transform, false);
			uiCamera.transform.localPosition = new Vector3(0f, 0f, -100f);
			Camera camera = uiCamera.AddComponent<Camera>();
			camera.orthographic = true;
			camera.orthographicSize = Screen.height / 2f;

			GameObject eventSystem = new GameObject("EventSystem");
			eventSystem.transform.SetParent(root.transform, false);
			eventSystem.AddComponent<EventSystem>();
			GameInputModule input = eventSystem.AddComponent<GameInputModule>();
			// The scene's serialized layers: UI objects (layers 0 and 5) claim a pointer first; the world's event collider is on layer 9.
			typeof(GameInputModule).GetField("uiEventLayer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(input, (LayerMask)33);
			typeof(GameInputModule).GetField("gameEventLayer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(input, (LayerMask)512);

			GameObject layers = new GameObject("Layers");
			layers.transform.SetParent(root.transform, false);
			UXUtils.StretchFull(layers.AddComponent<RectTransform>());
			for (int i = 0; i < LayerNames.Length; i++)
			{
				GameObject layer = new GameObject(LayerNames[i]);
				layer.transform.SetParent(layers.transform, false);
				UXUtils.StretchFull(layer.AddComponent<RectTransform>());
				layer.AddComponent<UXLayer>();
			}
			return root;
		}
	}
}
