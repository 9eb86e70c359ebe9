/*
 * Shows and hides one spinner instantiated from a Resources prefab. The static field makes
 * repeated ShowIndicator calls create at most one instance, and HideIndicator destroys it.
 */
namespace Princess.Game.UX.Screens
{
	using UnityEngine;

	public static class ActivityIndicator
	{
		private const string INDICATOR_PREFAB = "UI/Prefab/LoadingScreen/loading_circle_prefab";
		private static GameObject loadingActivityIndicator;

		public static void ShowIndicator()
		{
			if (loadingActivityIndicator == null)
			{
				//loading/spinning wheel
				GameObject loadingObjectOriginal = Resources.Load<GameObject>(INDICATOR_PREFAB);
				// If the prefab fails to load, nothing is shown and a later call retries.
				if (loadingObjectOriginal)
				{
					loadingActivityIndicator = MonoBehaviour.Instantiate(loadingObjectOriginal);
				}
			}
		}

		public static void HideIndicator()
		{
			if (loadingActivityIndicator != null)
			{
				MonoBehaviour.Destroy(loadingActivityIndicator);
				loadingActivityIndicator = null;
			}
		}
	}
}
