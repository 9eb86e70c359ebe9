using UnityEngine;

using Princess.Game;

namespace Princess.Utils
{
	/// <summary>
	/// The game's local settings kept in PlayerPrefs: player id and secret (keys
	/// Constants.Server.PREF_PLAYER_ID / PREF_PLAYER_SECRET) and the chosen language. They are
	/// read when the object is created; SavePrefs writes them back and saves PlayerPrefs.
	/// </summary>
	public class PrincessPrefs
	{
		private const string PREF_SELECTED_LANGUAGE = "prefSelectedLanguage";

		public string PlayerId { get; set; }
		public string PlayerSecret { get; set; }

		/// <summary>
		/// Language uid (e.g. "en_us"); empty when the player never chose one.
		/// </summary>
		public string SelectedLanguage { get; set; }

		public PrincessPrefs()
		{
			LoadPrefs();
		}

		private void LoadPrefs()
		{
			PlayerId = PlayerPrefs.GetString(Constants.Server.PREF_PLAYER_ID, string.Empty);
			PlayerSecret = PlayerPrefs.GetString(Constants.Server.PREF_PLAYER_SECRET, string.Empty);
			SelectedLanguage = PlayerPrefs.GetString(PREF_SELECTED_LANGUAGE, string.Empty);
		}

		/// <summary>
		/// A null or empty value deletes its key.
		/// </summary>
		public void SavePrefs()
		{
			SaveString(Constants.Server.PREF_PLAYER_ID, PlayerId);
			SaveString(Constants.Server.PREF_PLAYER_SECRET, PlayerSecret);
			SaveString(PREF_SELECTED_LANGUAGE, SelectedLanguage);
			PlayerPrefs.Save();
		}

		private static void SaveString(string key, string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				PlayerPrefs.DeleteKey(key);
			}
			else
			{
				PlayerPrefs.SetString(key, value);
			}
		}
	}
}
