// Stand-in for the Unity engine's ParticleSystem: play state and timing kept as plain state, nothing is seen.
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

		/// <summary>Whether particles are emitted (plain state).</summary>
		public bool enableEmission = true;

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
}
