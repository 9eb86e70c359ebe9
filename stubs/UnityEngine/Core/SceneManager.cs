// Stand-in for the Unity engine's SceneManager: loading a scene destroys the objects not kept by DontDestroyOnLoad and lets the host recreate the scene.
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

		static string NameOf(int index)
		{
			return index >= 0 && index < EngineHost.SceneNames.Count ? EngineHost.SceneNames[index] : index.ToString();
		}
	}
}
