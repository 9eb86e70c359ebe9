// Stand-in for the Unity engine's SceneManager and Scene: loading a scene destroys the objects not kept by DontDestroyOnLoad and lets the host recreate the scene.
namespace UnityEngine.SceneManagement
{
	/// <summary>
	/// Scene loading. The host creates scene objects through EngineHost.SceneLoader.
	/// </summary>
	public static class SceneManager
	{
		/// <summary>Loads a scene by name at the end of the current frame.</summary>
		public static void LoadScene(string sceneName)
		{
			EngineHost.RequestSceneLoad(sceneName);
		}

		/// <summary>Loads a scene by build index (EngineHost.SceneNames, or the index as text) at the end of the current frame.</summary>
		public static void LoadScene(int sceneBuildIndex)
		{
			EngineHost.RequestSceneLoad(NameOf(sceneBuildIndex));
		}

		/// <summary>Loads a scene by name at the end of the current frame.</summary>
		public static void LoadScene(string sceneName, LoadSceneMode mode)
		{
			LoadScene(sceneName);
		}

		/// <summary>The active scene.</summary>
		public static Scene GetActiveScene()
		{
			string name = EngineHost.ActiveSceneName;
			return new Scene(name, EngineHost.SceneNames.IndexOf(name));
		}

		/// <summary>Number of loaded scenes (always 1).</summary>
		public static int sceneCount
		{
			get { return 1; }
		}

		static string NameOf(int index)
		{
			return index >= 0 && index < EngineHost.SceneNames.Count ? EngineHost.SceneNames[index] : index.ToString();
		}
	}

	/// <summary>
	/// A scene handle.
	/// </summary>
	public struct Scene
	{
		/// <summary>Creates a handle.</summary>
		internal Scene(string name, int buildIndex)
		{
			this.name = name;
			this.buildIndex = buildIndex;
		}

		/// <summary>Scene name.</summary>
		public string name { get; private set; }

		/// <summary>Index in the build list, or -1.</summary>
		public int buildIndex { get; private set; }

		/// <summary>True (the stand-in has one loaded scene).</summary>
		public bool isLoaded
		{
			get { return true; }
		}

		/// <summary>Live root objects of the scene.</summary>
		public GameObject[] GetRootGameObjects()
		{
			return EngineHost.RootObjects();
		}
	}

	/// <summary>
	/// Scene load modes.
	/// </summary>
	public enum LoadSceneMode
	{
		Single = 0,
		Additive = 1
	}
}
