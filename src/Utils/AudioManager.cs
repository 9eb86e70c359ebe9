using UnityEngine;

using Princess.Utils.Diagnostics;

using AudioConstants = Princess.Game.Constants.Audio;

namespace Princess.Utils
{
	/// <summary>
	/// The game's sound and music front end. Nothing is heard here: it keeps the player's music and
	/// sound-effect settings (saved in PlayerPrefs) and obeys them, so a sound played while sound
	/// effects are off or everything is muted stays silent.
	/// </summary>
	public class AudioManager
	{
		private bool musicPreference = true;
		private bool soundPreference = true;
		private bool soundEffectsEnabled = true;
		private bool muted;

		public AudioManager()
		{
			MusicEnabled = true;
		}

		/// <summary>
		/// Music switch as last set by EnableMusic or SetSoundSettings.
		/// </summary>
		public bool MusicEnabled { get; private set; }

		#region Settings

		/// <summary>
		/// Reads the saved music and sound preferences (both on when never saved) and applies them.
		/// </summary>
		public void Initialize()
		{
			musicPreference = PlayerPrefs.GetInt(AudioConstants.PLAYER_PREF_MUSIC, 1) != 0;
			soundPreference = PlayerPrefs.GetInt(AudioConstants.PLAYER_PREF_SOUND, 1) != 0;
			SetSoundSettings();
		}

		/// <summary>
		/// Saves the preferences to PlayerPrefs; it does not switch anything itself.
		/// </summary>
		public void SaveSoundPreferences(bool musicEnabled, bool soundEnabled)
		{
			musicPreference = musicEnabled;
			soundPreference = soundEnabled;
			PlayerPrefs.SetInt(AudioConstants.PLAYER_PREF_MUSIC, musicEnabled ? 1 : 0);
			PlayerPrefs.SetInt(AudioConstants.PLAYER_PREF_SOUND, soundEnabled ? 1 : 0);
			PlayerPrefs.Save();
		}

		/// <summary>
		/// Ends a MuteAllSounds and switches music and sound effects back to the saved preferences.
		/// </summary>
		public void SetSoundSettings()
		{
			muted = false;
			EnableMusic(musicPreference, 0f);
			EnableSoundEffects(soundPreference, 0f);
		}

		/// <summary>
		/// Silences music and sound effects, keeping the settings, until SetSoundSettings.
		/// </summary>
		public void MuteAllSounds()
		{
			muted = true;
			Log.Debug("AudioManager: all sounds muted");
		}

		/// <summary>
		/// Switches the music; with nothing heard there is nothing to fade.
		/// </summary>
		public void EnableMusic(bool enable, float fadeTime)
		{
			MusicEnabled = enable;
		}

		/// <summary>
		/// Switches the sound effects; with nothing heard there is nothing to fade.
		/// </summary>
		public void EnableSoundEffects(bool enable, float fadeTime)
		{
			soundEffectsEnabled = enable;
		}

		#endregion

		#region Music and sounds

		/// <summary>
		/// With play, logs the track as started (silent while music is off or muted); stopping a
		/// track has nothing to do.
		/// </summary>
		public void PlayMusic(bool play, string musicName)
		{
			if (play && !string.IsNullOrEmpty(musicName))
			{
				Log.Debug("AudioManager: music {0}{1}", musicName, (MusicEnabled && !muted) ? string.Empty : " (silent)");
			}
		}

		/// <summary>
		/// Plays a one-shot sound event. Returns false for an empty name or while sound effects are
		/// off or muted.
		/// </summary>
		public bool PlaySound(string soundName, string debugLabel = "")
		{
			return !string.IsNullOrEmpty(soundName) && soundEffectsEnabled && !muted;
		}

		/// <summary>
		/// Stops a sound event started with PlaySound; with nothing heard there is nothing to stop.
		/// </summary>
		public void StopSound(string soundName, string debugLabel)
		{
		}

		#endregion

		#region Object sounds

		/// <summary>
		/// Attaches a looping ambient sound to an object; with nothing heard there is nothing to
		/// attach.
		/// </summary>
		public void PlayAmbientSound(string soundName, GameObject owner)
		{
		}

		/// <summary>
		/// Stops the ambient sound of that name attached to the object. Returns false only for an
		/// empty name or no object; stopping a sound that is not playing succeeds.
		/// </summary>
		public bool RemoveAmbientSound(string soundName, GameObject owner)
		{
			return !string.IsNullOrEmpty(soundName) && owner != null;
		}

		/// <summary>
		/// Sets up the sound object of an entity (its "Ambience" and "Select" children); with
		/// nothing heard there is nothing to set up.
		/// </summary>
		public void InitializeEntitySounds(GameObject soundObject)
		{
		}

		/// <summary>
		/// Releases the sound event for an object. Returns false only for an empty name or no
		/// object.
		/// </summary>
		public bool UnloadSound(string soundName, GameObject owner)
		{
			return !string.IsNullOrEmpty(soundName) && owner != null;
		}

		#endregion
	}
}
