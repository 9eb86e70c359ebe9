// Stand-in for the Unity engine's ParticleSystem, AudioSource and AudioClip: play state and timing kept as plain state, nothing is seen or heard.
using System;

namespace UnityEngine
{
	/// <summary>
	/// A particle emitter. It plays from the first query when playOnAwake is set; a non-looping system stays alive for
	/// duration + startLifetime seconds of game time after Play.
	/// </summary>
	public class ParticleSystem : Component
	{
		bool started;
		bool playing;
		bool paused;
		float playStart;
		float pausedAt;
		float stoppedAt = float.NegativeInfinity;

		/// <summary>Seconds one emission cycle lasts.</summary>
		public float duration = 5f;

		/// <summary>Whether emission cycles repeat.</summary>
		public bool loop = true;

		/// <summary>Whether the system plays without a call to Play.</summary>
		public bool playOnAwake = true;

		/// <summary>Lifetime of each particle in seconds.</summary>
		public float startLifetime = 5f;

		/// <summary>Playback speed (plain state).</summary>
		public float playbackSpeed = 1f;

		/// <summary>Whether particles are emitted (plain state).</summary>
		public bool enableEmission = true;

		/// <summary>Particles per second (plain state).</summary>
		public float emissionRate = 10f;

		/// <summary>Colour of new particles (plain state).</summary>
		public Color startColor = new Color(1f, 1f, 1f, 1f);

		/// <summary>Size of new particles (plain state).</summary>
		public float startSize = 1f;

		/// <summary>Speed of new particles (plain state).</summary>
		public float startSpeed = 5f;

		/// <summary>Maximum number of particles (plain state).</summary>
		public int maxParticles = 1000;

		void Begin()
		{
			if (!started)
			{
				started = true;
				playing = playOnAwake;
				playStart = Time.time;
			}
		}

		float Elapsed
		{
			get { return (paused ? pausedAt : Time.time) - playStart; }
		}

		/// <summary>Particles alive now (an estimate: none unless playing and emitting).</summary>
		public int particleCount
		{
			get { return IsAlive(false) && enableEmission ? 1 : 0; }
		}

		/// <summary>Seconds since Play.</summary>
		public float time
		{
			get
			{
				Begin();
				return playing || paused ? Elapsed : 0f;
			}
		}

		/// <summary>True while playing (a finished non-looping system stops).</summary>
		public bool isPlaying
		{
			get
			{
				Begin();
				return playing && !paused && (loop || Elapsed < duration);
			}
		}

		/// <summary>True while paused.</summary>
		public bool isPaused
		{
			get
			{
				Begin();
				return paused;
			}
		}

		/// <summary>True when neither playing nor paused.</summary>
		public bool isStopped
		{
			get { return !isPlaying && !isPaused; }
		}

		/// <summary>Whether emission is on (with the old enableEmission flag).</summary>
		public bool isEmitting
		{
			get { return isPlaying && enableEmission; }
		}

		/// <summary>Starts (or resumes) this system and its children.</summary>
		public void Play()
		{
			Play(true);
		}

		/// <summary>Starts (or resumes) this system, and its children when asked.</summary>
		public void Play(bool withChildren)
		{
			Begin();
			if (paused)
			{
				playStart += Time.time - pausedAt;
				paused = false;
			}
			else if (!isPlaying)
			{
				playStart = Time.time;
			}
			playing = true;
			if (withChildren)
			{
				ForChildren(p => p.Play(false));
			}
		}

		/// <summary>Stops this system and its children.</summary>
		public void Stop()
		{
			Stop(true);
		}

		/// <summary>Stops this system, and its children when asked; particles already out live out their lifetime.</summary>
		public void Stop(bool withChildren)
		{
			Begin();
			if (playing)
			{
				// Particles emitted so far live on for startLifetime seconds.
				float now = paused ? pausedAt : Time.time;
				stoppedAt = loop ? now : Math.Min(now, playStart + duration);
			}
			playing = false;
			paused = false;
			if (withChildren)
			{
				ForChildren(p => p.Stop(false));
			}
		}

		/// <summary>Pauses this system and its children.</summary>
		public void Pause()
		{
			Pause(true);
		}

		/// <summary>Pauses this system, and its children when asked.</summary>
		public void Pause(bool withChildren)
		{
			Begin();
			if (playing && !paused)
			{
				paused = true;
				pausedAt = Time.time;
			}
			if (withChildren)
			{
				ForChildren(p => p.Pause(false));
			}
		}

		/// <summary>Removes the particles of this system and its children.</summary>
		public void Clear()
		{
			Clear(true);
		}

		/// <summary>Removes the particles of this system, and of its children when asked.</summary>
		public void Clear(bool withChildren)
		{
			Begin();
			stoppedAt = float.NegativeInfinity;
			if (withChildren)
			{
				ForChildren(p => p.Clear(false));
			}
		}

		/// <summary>Emits a number of particles (nothing to see here).</summary>
		public void Emit(int count)
		{
		}

		/// <summary>Moves the system on by a time (plain: same as having played that long).</summary>
		public void Simulate(float t)
		{
			Begin();
			playStart -= t;
		}

		/// <summary>True while this system or one of its children is playing or still has particles.</summary>
		public bool IsAlive()
		{
			return IsAlive(true);
		}

		/// <summary>True while this system (and its children when asked) is playing or still has particles.</summary>
		public bool IsAlive(bool withChildren)
		{
			Begin();
			bool alive;
			if (paused)
			{
				alive = true;
			}
			else if (playing)
			{
				alive = loop || Elapsed < duration + startLifetime;
			}
			else
			{
				alive = Time.time - stoppedAt < startLifetime;
			}
			if (!alive && withChildren && gameObject != null)
			{
				foreach (ParticleSystem p in gameObject.GetComponentsInChildren<ParticleSystem>(true))
				{
					if (!ReferenceEquals(p, this) && p.IsAlive(false))
					{
						return true;
					}
				}
			}
			return alive;
		}

		void ForChildren(Action<ParticleSystem> action)
		{
			if (gameObject == null)
			{
				return;
			}
			foreach (ParticleSystem p in gameObject.GetComponentsInChildren<ParticleSystem>(true))
			{
				if (!ReferenceEquals(p, this))
				{
					action(p);
				}
			}
		}
	}

	/// <summary>
	/// A sound asset: name and length (no samples).
	/// </summary>
	public class AudioClip : Object
	{
		/// <summary>Length in seconds (stand-in: settable).</summary>
		public float length;

		/// <summary>Sample rate.</summary>
		public int frequency = 44100;

		/// <summary>Number of channels.</summary>
		public int channels = 2;

		/// <summary>Creates an empty clip.</summary>
		public AudioClip()
		{
		}

		/// <summary>Number of samples per channel.</summary>
		public int samples
		{
			get { return (int)(length * frequency); }
		}
	}

	/// <summary>
	/// Plays clips (nothing is heard): isPlaying stays true for the clip's length of game time, or until Stop; a looping clip plays until Stop.
	/// </summary>
	public class AudioSource : Behaviour
	{
		bool playing;
		float playStart;

		/// <summary>The clip played by Play.</summary>
		public AudioClip clip;

		/// <summary>Volume 0..1.</summary>
		public float volume = 1f;

		/// <summary>Pitch (plain state).</summary>
		public float pitch = 1f;

		/// <summary>Whether Play loops.</summary>
		public bool loop;

		/// <summary>Whether the source is silenced (plain state).</summary>
		public bool mute;

		/// <summary>Whether the clip plays on start (plain state).</summary>
		public bool playOnAwake = true;

		/// <summary>2D/3D blend (plain state).</summary>
		public float spatialBlend;

		/// <summary>Priority (plain state).</summary>
		public int priority = 128;

		/// <summary>Plays clip from its start.</summary>
		public void Play()
		{
			playing = true;
			playStart = Time.time;
		}

		/// <summary>Plays clip after a delay in seconds.</summary>
		public void PlayDelayed(float delay)
		{
			playing = true;
			playStart = Time.time + delay;
		}

		/// <summary>Stops playing.</summary>
		public void Stop()
		{
			playing = false;
		}

		/// <summary>Pauses playing.</summary>
		public void Pause()
		{
			playing = false;
		}

		/// <summary>Resumes playing.</summary>
		public void UnPause()
		{
			playing = true;
		}

		/// <summary>Plays a clip once over whatever plays (nothing is heard; isPlaying is not changed).</summary>
		public void PlayOneShot(AudioClip clip)
		{
		}

		/// <summary>Plays a clip once at a volume scale (nothing is heard).</summary>
		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
		}

		/// <summary>True while the clip plays.</summary>
		public bool isPlaying
		{
			get
			{
				if (!playing || clip == null)
				{
					return false;
				}
				return loop || Time.time - playStart < clip.length / (pitch == 0f ? 1f : Math.Abs(pitch));
			}
		}

		/// <summary>Position in the clip in seconds.</summary>
		public float time
		{
			get
			{
				if (!playing || clip == null || clip.length <= 0f)
				{
					return 0f;
				}
				float t = Math.Max(0f, Time.time - playStart);
				return loop ? t % clip.length : Math.Min(t, clip.length);
			}
			set
			{
				playStart = Time.time - value;
			}
		}

		/// <summary>Plays a clip at a point in the world (nothing is heard).</summary>
		public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
		{
		}

		/// <summary>Plays a clip at a point in the world at a volume (nothing is heard).</summary>
		public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
		{
		}
	}
}
