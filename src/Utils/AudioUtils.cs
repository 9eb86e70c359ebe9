namespace Princess.Utils
{
	/// <summary>
	/// Shortcut to the AudioManager service; does nothing when there is none.
	/// </summary>
	public static class AudioUtils
	{
		public static bool PlaySound(string soundName, string debugLabel = "")
		{
			AudioManager audioManager = Service.Get<AudioManager>();
			if (audioManager == null)
			{
				return false;
			}
			return audioManager.PlaySound(soundName, debugLabel);
		}
	}
}
