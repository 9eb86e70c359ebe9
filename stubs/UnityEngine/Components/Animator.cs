// Stand-in for the Unity engine's Animator and animation assets: parameters, the played state per layer with a normalised time that advances with game time, controllers, override controllers and clips (nothing moves).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// Plays named states. Parameters are kept; the current state of each layer is the last one played (or entryState),
	/// its normalised time advances with Time.time × speed over the state's clip length (1 s when no clip is known).
	/// When a state reached its end and a follow-up was set with SetNextState, the layer moves on to it.
	/// </summary>
	public class Animator : Behaviour
	{
		internal sealed class LayerState
		{
			internal string stateName = string.Empty;
			internal int shortHash;
			internal int fullHash;
			internal float baseTime;
			internal float startClock;
			internal float speedAtStart = 1f;
		}

		static readonly Dictionary<int, string> hashNames = new Dictionary<int, string>();
		readonly Dictionary<string, int> ints = new Dictionary<string, int>();
		readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
		readonly Dictionary<string, bool> triggers = new Dictionary<string, bool>();
		readonly Dictionary<string, string> nextStates = new Dictionary<string, string>();
		LayerState[] layers;
		float speedValue = 1f;
		float extraClock;

		/// <summary>Name of each layer (stand-in state: the first is "Base Layer"; more names give more layers).</summary>
		public string[] layerNames = new string[] { "Base Layer" };

		/// <summary>State each layer is in before anything is played (stand-in state; empty means none).</summary>
		public string entryState = string.Empty;

		/// <summary>The controller whose clips are played.</summary>
		public RuntimeAnimatorController runtimeAnimatorController;

		/// <summary>
		/// Stand-in animation events, one "trigger seconds method" entry each: when the state named trigger is played, or a
		/// parameter is set so that "name=value" (or a trigger's name) equals trigger, method is sent to this object's scripts
		/// that many seconds of game time later, as a clip's animation event would be.
		/// </summary>
		public string[] animationEvents = new string[0];

		/// <summary>Whether warnings are logged (plain state).</summary>
		public bool logWarnings = true;

		/// <summary>Always true: the stand-in needs no graph to be built.</summary>
		public bool isInitialized
		{
			get { return true; }
		}

		/// <summary>Number of layers.</summary>
		public int layerCount
		{
			get { return layerNames != null && layerNames.Length > 0 ? layerNames.Length : 1; }
		}

		/// <summary>Name of a layer.</summary>
		public string GetLayerName(int layerIndex)
		{
			return layerNames != null && layerIndex >= 0 && layerIndex < layerNames.Length ? layerNames[layerIndex] : "Base Layer";
		}

		/// <summary>Playback speed multiplier.</summary>
		public float speed
		{
			get { return speedValue; }
			set
			{
				EnsureLayers();
				float now = Clock;
				foreach (LayerState l in layers)
				{
					l.baseTime = NormalizedTime(l, now);
					l.startClock = now;
					l.speedAtStart = value;
				}
				speedValue = value;
			}
		}

		float Clock
		{
			get { return Time.time + extraClock; }
		}

		void EnsureLayers()
		{
			int n = layerCount;
			if (layers != null && layers.Length == n)
			{
				return;
			}
			LayerState[] fresh = new LayerState[n];
			for (int i = 0; i < n; i++)
			{
				if (layers != null && i < layers.Length)
				{
					fresh[i] = layers[i];
					continue;
				}
				fresh[i] = new LayerState();
				fresh[i].startClock = Clock;
				fresh[i].speedAtStart = speedValue;
				if (!string.IsNullOrEmpty(entryState))
				{
					SetState(fresh[i], i, entryState, 0f);
				}
			}
			layers = fresh;
		}

		void SetState(LayerState l, int layer, string stateName, float normalizedTime)
		{
			string shortName = stateName;
			string prefix = GetLayerName(layer) + ".";
			if (shortName.StartsWith(prefix, StringComparison.Ordinal))
			{
				shortName = shortName.Substring(prefix.Length);
			}
			l.stateName = shortName;
			l.shortHash = StringToHash(shortName);
			l.fullHash = StringToHash(prefix + shortName);
			l.baseTime = normalizedTime;
			l.startClock = Clock;
			l.speedAtStart = speedValue;
		}

		float StateLength(string stateName)
		{
			AnimationClip clip = FindClip(stateName);
			return clip != null && clip.length > 0f ? clip.length : 1f;
		}

		AnimationClip FindClip(string stateName)
		{
			if (runtimeAnimatorController == null || string.IsNullOrEmpty(stateName))
			{
				return null;
			}
			AnimatorOverrideController over = runtimeAnimatorController as AnimatorOverrideController;
			if (over != null)
			{
				AnimationClip o = over[stateName];
				if (o != null)
				{
					return o;
				}
			}
			AnimationClip[] clips = runtimeAnimatorController.animationClips;
			if (clips != null)
			{
				foreach (AnimationClip c in clips)
				{
					if (c != null && c.name == stateName)
					{
						return c;
					}
				}
			}
			return null;
		}

		float NormalizedTime(LayerState l, float now)
		{
			return l.baseTime + (now - l.startClock) * l.speedAtStart / StateLength(l.stateName);
		}

		LayerState Current(int layer)
		{
			EnsureLayers();
			if (layer < 0 || layer >= layers.Length)
			{
				layer = 0;
			}
			LayerState l = layers[layer];
			float now = Clock;
			int guard = 0;
			string next;
			while (guard++ < 32 && !string.IsNullOrEmpty(l.stateName) && nextStates.TryGetValue(l.stateName, out next) && NormalizedTime(l, now) >= 1f)
			{
				float length = StateLength(l.stateName);
				float endClock = l.startClock + (1f - l.baseTime) * length / (l.speedAtStart == 0f ? 1f : l.speedAtStart);
				SetState(l, layer, next, 0f);
				l.startClock = endClock;
			}
			return l;
		}

		#region Playing

		/// <summary>Plays a state on the first layer from its start.</summary>
		public void Play(string stateName)
		{
			Play(stateName, -1, float.NegativeInfinity);
		}

		/// <summary>Plays a state on a layer (-1: the first) from a normalised time (negative infinity: from the start).</summary>
		public void Play(string stateName, int layer, float normalizedTime)
		{
			if (string.IsNullOrEmpty(stateName))
			{
				return;
			}
			EnsureLayers();
			int index = layer < 0 || layer >= layers.Length ? 0 : layer;
			SetState(layers[index], index, stateName, float.IsNegativeInfinity(normalizedTime) || float.IsNaN(normalizedTime) ? 0f : normalizedTime);
			RaiseEvents(stateName);
		}

		void RaiseEvents(string trigger)
		{
			foreach (string entry in animationEvents ?? new string[0])
			{
				string[] parts = (entry ?? string.Empty).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length != 3 || parts[0] != trigger)
				{
					continue;
				}
				MonoBehaviour host = gameObject.GetComponent<MonoBehaviour>();
				if (host == null || !host.isActiveAndEnabled)
				{
					gameObject.SendMessage(parts[2], SendMessageOptions.DontRequireReceiver);
					continue;
				}
				host.StartCoroutine(SendLater(float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), parts[2]));
			}
		}

		System.Collections.IEnumerator SendLater(float seconds, string method)
		{
			yield return new WaitForSeconds(seconds);
			if (this != null)
			{
				gameObject.SendMessage(method, SendMessageOptions.DontRequireReceiver);
			}
		}

		/// <summary>Plays a state given by its (short or full path) hash on a layer from a normalised time; an unknown hash is ignored.</summary>
		public void Play(int stateNameHash, int layer, float normalizedTime)
		{
			string stateName;
			lock (hashNames)
			{
				if (!hashNames.TryGetValue(stateNameHash, out stateName))
				{
					return;
				}
			}
			Play(stateName, layer, normalizedTime);
		}

		/// <summary>Advances the animator by a time step in seconds (on top of game time).</summary>
		public void Update(float deltaTime)
		{
			extraClock += deltaTime;
		}

		/// <summary>Information about the current state of a layer.</summary>
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			LayerState l = Current(layerIndex);
			AnimatorStateInfo info = new AnimatorStateInfo();
			info.fullPath = l.fullHash;
			info.shortName = l.shortHash;
			info.time = string.IsNullOrEmpty(l.stateName) ? 0f : NormalizedTime(l, Clock);
			info.stateLength = StateLength(l.stateName);
			info.stateSpeed = speedValue;
			info.stateLoop = nextStates.ContainsKey(l.stateName) == false;
			return info;
		}

		/// <summary>The clip of the current state of a layer (empty when the controller has no clip of that name).</summary>
		public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
		{
			LayerState l = Current(layerIndex);
			AnimationClip clip = FindClip(l.stateName);
			if (clip == null)
			{
				return new AnimatorClipInfo[0];
			}
			return new AnimatorClipInfo[] { new AnimatorClipInfo(clip, 1f) };
		}

		#endregion

		#region Parameters

		/// <summary>Sets a trigger parameter.</summary>
		public void SetTrigger(string name)
		{
			triggers[name] = true;
			RaiseEvents(name);
		}

		/// <summary>Clears a trigger parameter.</summary>
		public void ResetTrigger(string name)
		{
			triggers[name] = false;
		}

		/// <summary>Sets a bool parameter.</summary>
		public void SetBool(string name, bool value)
		{
			bools[name] = value;
			RaiseEvents(name + "=" + (value ? "true" : "false"));
		}

		/// <summary>Sets an int parameter.</summary>
		public void SetInteger(string name, int value)
		{
			ints[name] = value;
			RaiseEvents(name + "=" + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		/// <summary>An int parameter (0 when unset).</summary>
		public int GetInteger(string name)
		{
			int v;
			return ints.TryGetValue(name, out v) ? v : 0;
		}

		#endregion

		/// <summary>Hash of a state or parameter name (CRC-32 of its UTF-8 bytes).</summary>
		public static int StringToHash(string name)
		{
			if (name == null)
			{
				name = string.Empty;
			}
			uint crc = 0xFFFFFFFFu;
			foreach (byte b in Encoding.UTF8.GetBytes(name))
			{
				crc ^= b;
				for (int k = 0; k < 8; k++)
				{
					crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
				}
			}
			int hash = (int)~crc;
			lock (hashNames)
			{
				hashNames[hash] = name;
			}
			return hash;
		}
	}

	/// <summary>
	/// Information about the current state of an animator layer.
	/// </summary>
	public struct AnimatorStateInfo
	{
		internal int fullPath;
		internal int shortName;
		internal float time;
		internal float stateLength;
		internal float stateSpeed;
		internal bool stateLoop;

		/// <summary>Hash of "Layer.State".</summary>
		public int fullPathHash
		{
			get { return fullPath; }
		}

		/// <summary>Time in the state: the integer part counts the loops, the fraction the progress.</summary>
		public float normalizedTime
		{
			get { return time; }
		}

		/// <summary>True when the state has no follow-up state.</summary>
		public bool loop
		{
			get { return stateLoop; }
		}

		/// <summary>True when the name (short or "Layer.State") is the current state's.</summary>
		public bool IsName(string name)
		{
			int h = Animator.StringToHash(name);
			return h == fullPath || h == shortName;
		}
	}

	/// <summary>
	/// A clip played by the current state, with its blend weight.
	/// </summary>
	public struct AnimatorClipInfo
	{
		readonly AnimationClip clipValue;
		readonly float weightValue;

		internal AnimatorClipInfo(AnimationClip clip, float weight)
		{
			clipValue = clip;
			weightValue = weight;
		}

		/// <summary>The clip.</summary>
		public AnimationClip clip
		{
			get { return clipValue; }
		}
	}

	/// <summary>
	/// An animation clip asset: name, length and frame rate (no curves).
	/// </summary>
	public class AnimationClip : Object
	{
		/// <summary>Length in seconds (stand-in: settable).</summary>
		public float length;

		/// <summary>Creates an empty clip.</summary>
		public AnimationClip()
		{
		}
	}

	/// <summary>
	/// An animator controller asset: the list of its clips (stand-in: settable, so content can describe it).
	/// </summary>
	public class RuntimeAnimatorController : Object
	{
		AnimationClip[] clipList = new AnimationClip[0];

		/// <summary>Creates an empty controller.</summary>
		public RuntimeAnimatorController()
		{
		}

		/// <summary>The clips the controller uses.</summary>
		public virtual AnimationClip[] animationClips
		{
			get { return clipList ?? new AnimationClip[0]; }
			set { clipList = value ?? new AnimationClip[0]; }
		}
	}

	/// <summary>
	/// Old pair of an original clip and the clip that replaces it.
	/// </summary>
	public class AnimationClipPair
	{
		/// <summary>The controller's clip.</summary>
		public AnimationClip originalClip;

		/// <summary>Its replacement, or null.</summary>
		public AnimationClip overrideClip;
	}

	/// <summary>
	/// A controller that plays another controller with some clips replaced, looked up by the original clip's name.
	/// </summary>
	public class AnimatorOverrideController : RuntimeAnimatorController
	{
		readonly Dictionary<string, AnimationClip> overrides = new Dictionary<string, AnimationClip>();
		readonly List<string> order = new List<string>();

		/// <summary>The controller whose clips are overridden.</summary>
		public RuntimeAnimatorController runtimeAnimatorController;

		/// <summary>Creates an override controller with no base controller.</summary>
		public AnimatorOverrideController()
		{
		}

		/// <summary>Creates an override controller over a base controller.</summary>
		public AnimatorOverrideController(RuntimeAnimatorController controller)
		{
			runtimeAnimatorController = controller;
		}

		AnimationClip[] BaseClips
		{
			get
			{
				return runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : new AnimationClip[0];
			}
		}

		AnimationClip FindOriginal(string name)
		{
			foreach (AnimationClip c in BaseClips)
			{
				if (c != null && c.name == name)
				{
					return c;
				}
			}
			return null;
		}

		/// <summary>The override of the clip with that name (or the original clip when not overridden); null when unknown.</summary>
		public AnimationClip this[string name]
		{
			get
			{
				AnimationClip clip;
				if (name != null && overrides.TryGetValue(name, out clip) && clip != null)
				{
					return clip;
				}
				return name == null ? null : FindOriginal(name);
			}
			set
			{
				if (name == null)
				{
					return;
				}
				if (!overrides.ContainsKey(name))
				{
					order.Add(name);
				}
				overrides[name] = value;
			}
		}

		/// <summary>Each original clip with its override; names overridden that the base lacks get a blank original of that name.</summary>
		public AnimationClipPair[] clips
		{
			get
			{
				List<AnimationClipPair> pairs = new List<AnimationClipPair>();
				HashSet<string> seen = new HashSet<string>();
				foreach (AnimationClip c in BaseClips)
				{
					if (c == null || !seen.Add(c.name ?? string.Empty))
					{
						continue;
					}
					AnimationClip o;
					overrides.TryGetValue(c.name ?? string.Empty, out o);
					pairs.Add(new AnimationClipPair { originalClip = c, overrideClip = o });
				}
				foreach (string name in order)
				{
					if (seen.Add(name))
					{
						AnimationClip original = new AnimationClip();
						original.name = name;
						pairs.Add(new AnimationClipPair { originalClip = original, overrideClip = overrides[name] });
					}
				}
				return pairs.ToArray();
			}
			set
			{
				if (value == null)
				{
					return;
				}
				foreach (AnimationClipPair p in value)
				{
					if (p != null && p.originalClip != null)
					{
						this[p.originalClip.name] = p.overrideClip;
					}
				}
			}
		}

		/// <summary>The base clips with their overrides in place.</summary>
		public override AnimationClip[] animationClips
		{
			get
			{
				List<AnimationClip> result = new List<AnimationClip>();
				foreach (AnimationClip c in BaseClips)
				{
					AnimationClip o = null;
					if (c != null)
					{
						overrides.TryGetValue(c.name ?? string.Empty, out o);
					}
					result.Add(o ?? c);
				}
				return result.ToArray();
			}
			set
			{
			}
		}
	}
}
