using System.Collections.Generic;
using System.Collections.ObjectModel;

using UnityEngine;

using Princess.Utils.Diagnostics;

using AudioConstants = Princess.Game.Constants.Audio;

namespace Princess.Utils
{
	/// <summary>
	/// The game's sound and music front end. Nothing is heard here: it keeps the player's music and
	/// sound-effect settings (saved in PlayerPrefs), obeys them, and records what would be playing
	/// (the music track, the sounds played, the ambient sounds attached to objects) so that the
	/// behaviour can be observed.
	/// </summary>
	public class AudioManager
	{
		/// <summary>
		/// How many of the latest sound names RecentSounds keeps.
		/// </summary>
		public const int MAX_RECENT_SOUNDS = 64;

		private readonly List<string> recentSounds = new List<string>();
		private readonly List<AmbientSound> ambientSounds = new List<AmbientSound>();
		private readonly List<GameObject> entitySoundObjects = new List<GameObject>();

		private bool musicPreference = true;
		private bool soundPreference = true;

		private class AmbientSound
		{
			public string Name;
			public GameObject Owner;
		}

		public AudioManager()
		{
			MusicEnabled = true;
			SoundEffectsEnabled = true;
		}

		#region State

		public bool IsInitialized { get; private set; }

		/// <summary>
		/// Music switch as last set by EnableMusic or SetSoundSettings.
		/// </summary>
		public bool MusicEnabled { get; private set; }

		/// <summary>
		/// Sound-effect switch as last set by EnableSoundEffects or SetSoundSettings.
		/// </summary>
		public bool SoundEffectsEnabled { get; private set; }

		/// <summary>
		/// True after MuteAllSounds until SetSoundSettings restores the saved settings.
		/// </summary>
		public bool IsMuted { get; private set; }

		/// <summary>
		/// The music track last started with PlayMusic and not stopped since, whether or not it is
		/// audible; null when none.
		/// </summary>
		public string CurrentMusic { get; private set; }

		/// <summary>
		/// True when a track is set, music is enabled and nothing is muted.
		/// </summary>
		public bool IsMusicPlaying
		{
			get { return !string.IsNullOrEmpty(CurrentMusic) && MusicEnabled && !IsMuted; }
		}

		/// <summary>
		/// True when sound effects may be heard: enabled and not muted.
		/// </summary>
		public bool AreSoundEffectsAudible
		{
			get { return SoundEffectsEnabled && !IsMuted; }
		}

		/// <summary>
		/// The fade time passed with the last music or sound-effect switch, in seconds.
		/// </summary>
		public float LastFadeTime { get; private set; }

		/// <summary>
		/// The last sound that played (was audible), or null.
		/// </summary>
		public string LastSound { get; private set; }

		/// <summary>
		/// The debug label given with LastSound.
		/// </summary>
		public string LastSoundLabel { get; private set; }

		/// <summary>
		/// Number of sounds that played since start.
		/// </summary>
		public int SoundsPlayed { get; private set; }

		/// <summary>
		/// Number of PlaySound calls that stayed silent because sound was off or muted.
		/// </summary>
		public int SoundsSuppressed { get; private set; }

		/// <summary>
		/// The last sound stopped with StopSound, or null.
		/// </summary>
		public string LastStoppedSound { get; private set; }

		/// <summary>
		/// The latest sounds that played, oldest first, at most MAX_RECENT_SOUNDS.
		/// </summary>
		public ReadOnlyCollection<string> RecentSounds
		{
			get { return recentSounds.AsReadOnly(); }
		}

		/// <summary>
		/// Names of the ambient sounds attached to objects that still exist, audible or not.
		/// </summary>
		public List<string> AmbientSounds
		{
			get
			{
				PruneDestroyedObjects();
				List<string> names = new List<string>();
				foreach (AmbientSound ambient in ambientSounds)
				{
					names.Add(ambient.Name);
				}
				return names;
			}
		}

		/// <summary>
		/// Number of objects whose sounds were set up with InitializeEntitySounds and not unloaded.
		/// </summary>
		public int EntitySoundObjectCount
		{
			get
			{
				PruneDestroyedObjects();
				return entitySoundObjects.Count;
			}
		}

		#endregion

		#region Settings

		/// <summary>
		/// Reads the saved music and sound preferences (both on when never saved) and applies them.
		/// </summary>
		public void Initialize()
		{
			musicPreference = PlayerPrefs.GetInt(AudioConstants.PLAYER_PREF_MUSIC, 1) != 0;
			soundPreference = PlayerPrefs.GetInt(AudioConstants.PLAYER_PREF_SOUND, 1) != 0;
			SetSoundSettings();
			IsInitialized = true;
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
			IsMuted = false;
			EnableMusic(musicPreference, 0f);
			EnableSoundEffects(soundPreference, 0f);
		}

		/// <summary>
		/// Silences music and sound effects, keeping the settings, until SetSoundSettings.
		/// </summary>
		public void MuteAllSounds()
		{
			IsMuted = true;
			Log.Debug("AudioManager: all sounds muted");
		}

		public void EnableMusic(bool enable, float fadeTime)
		{
			MusicEnabled = enable;
			LastFadeTime = fadeTime;
		}

		public void EnableSoundEffects(bool enable, float fadeTime)
		{
			SoundEffectsEnabled = enable;
			LastFadeTime = fadeTime;
		}

		#endregion

		#region Music and sounds

		/// <summary>
		/// With play, makes musicName the current track (kept even while music is off or muted,
		/// so it is heard once music is back). Without play, stops that track if it is the current
		/// one.
		/// </summary>
		public void PlayMusic(bool play, string musicName)
		{
			if (play)
			{
				if (string.IsNullOrEmpty(musicName))
				{
					return;
				}
				CurrentMusic = musicName;
				Log.Debug("AudioManager: music {0}{1}", musicName, IsMusicPlaying ? string.Empty : " (silent)");
			}
			else if (CurrentMusic == musicName)
			{
				CurrentMusic = null;
			}
		}

		/// <summary>
		/// Plays a one-shot sound event. Returns false, and records nothing as played, for an empty
		/// name or while sound effects are off or muted.
		/// </summary>
		public bool PlaySound(string soundName, string debugLabel = "")
		{
			if (string.IsNullOrEmpty(soundName))
			{
				return false;
			}

			if (!AreSoundEffectsAudible)
			{
				SoundsSuppressed++;
				return false;
			}

			LastSound = soundName;
			LastSoundLabel = debugLabel ?? string.Empty;
			SoundsPlayed++;
			recentSounds.Add(soundName);
			if (recentSounds.Count > MAX_RECENT_SOUNDS)
			{
				recentSounds.RemoveAt(0);
			}
			return true;
		}

		/// <summary>
		/// Stops a sound event started with PlaySound; returns false for an empty name.
		/// </summary>
		public bool StopSound(string soundName, string debugLabel = "")
		{
			if (string.IsNullOrEmpty(soundName))
			{
				return false;
			}
			LastStoppedSound = soundName;
			return true;
		}

		#endregion

		#region Object sounds

		/// <summary>
		/// Attaches a looping ambient sound to an object (once per name and object). It is audible
		/// only while sound effects are on and not muted. Returns false for an empty name or no
		/// object.
		/// </summary>
		public bool PlayAmbientSound(string soundName, GameObject owner)
		{
			if (string.IsNullOrEmpty(soundName) || owner == null)
			{
				return false;
			}

			PruneDestroyedObjects();
			foreach (AmbientSound ambient in ambientSounds)
			{
				if (ambient.Name == soundName && ambient.Owner == owner)
				{
					return true;
				}
			}
			ambientSounds.Add(new AmbientSound { Name = soundName, Owner = owner });
			return true;
		}

		/// <summary>
		/// Stops the ambient sound of that name attached to the object, to one of its children, or
		/// to one of its parents. Returns false only for an empty name or no object; stopping a
		/// sound that is not playing succeeds.
		/// </summary>
		public bool RemoveAmbientSound(string soundName, GameObject owner)
		{
			if (string.IsNullOrEmpty(soundName) || owner == null)
			{
				return false;
			}

			ambientSounds.RemoveAll(ambient => ambient.Name == soundName && IsRelated(ambient.Owner, owner));
			PruneDestroyedObjects();
			return true;
		}

		/// <summary>
		/// Sets up the sound object of an entity (its "Ambience" and "Select" children); recorded
		/// once per object.
		/// </summary>
		public void InitializeEntitySounds(GameObject soundObject)
		{
			if (soundObject == null)
			{
				return;
			}

			PruneDestroyedObjects();
			if (!entitySoundObjects.Contains(soundObject))
			{
				entitySoundObjects.Add(soundObject);
			}
		}

		/// <summary>
		/// Releases the sound event for an object: its ambient sound of that name stops and the
		/// object (or the entity sound object holding it) is forgotten. Returns false only for an
		/// empty name or no object.
		/// </summary>
		public bool UnloadSound(string soundName, GameObject owner)
		{
			if (string.IsNullOrEmpty(soundName) || owner == null)
			{
				return false;
			}

			RemoveAmbientSound(soundName, owner);
			entitySoundObjects.RemoveAll(soundObject => soundObject == null || IsRelated(soundObject, owner));
			return true;
		}

		/// <summary>
		/// True when a and b are the same object or one is an ancestor of the other.
		/// </summary>
		private static bool IsRelated(GameObject a, GameObject b)
		{
			if (a == null || b == null)
			{
				return false;
			}
			return a == b || a.transform.IsChildOf(b.transform) || b.transform.IsChildOf(a.transform);
		}

		private void PruneDestroyedObjects()
		{
			ambientSounds.RemoveAll(ambient => ambient.Owner == null);
			entitySoundObjects.RemoveAll(soundObject => soundObject == null);
		}

		#endregion
	}
}
