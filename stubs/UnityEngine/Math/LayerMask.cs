// Stand-in for the Unity engine's LayerMask: a 32-bit layer bit mask with the layer-name table.
using System;

namespace UnityEngine
{
	/// <summary>
	/// A bit mask of layers (bit n = layer n), convertible to and from int.
	/// </summary>
	[Serializable]
	public struct LayerMask
	{
		private int m_Mask;

		private static readonly string[] layerNames = CreateDefaultNames();

		private static string[] CreateDefaultNames()
		{
			string[] names = new string[32];
			names[0] = "Default";
			names[1] = "TransparentFX";
			names[2] = "Ignore Raycast";
			names[4] = "Water";
			names[5] = "UI";
			return names;
		}

		public int value
		{
			get { return m_Mask; }
			set { m_Mask = value; }
		}

		public static implicit operator int(LayerMask mask)
		{
			return mask.m_Mask;
		}

		public static implicit operator LayerMask(int intVal)
		{
			LayerMask mask;
			mask.m_Mask = intVal;
			return mask;
		}

		/// <summary>Names a layer (0..31) for NameToLayer/LayerToName/GetMask; the stand-in for the project's tag manager settings.</summary>
		public static void SetLayerName(int layer, string layerName)
		{
			if (layer < 0 || layer > 31)
			{
				throw new ArgumentOutOfRangeException("layer");
			}
			lock (layerNames)
			{
				layerNames[layer] = string.IsNullOrEmpty(layerName) ? null : layerName;
			}
		}

		public static string LayerToName(int layer)
		{
			if (layer < 0 || layer > 31)
			{
				return string.Empty;
			}
			lock (layerNames)
			{
				return layerNames[layer] ?? string.Empty;
			}
		}

		/// <summary>The layer index with that name, or -1.</summary>
		public static int NameToLayer(string layerName)
		{
			if (string.IsNullOrEmpty(layerName))
			{
				return -1;
			}
			lock (layerNames)
			{
				for (int i = 0; i < layerNames.Length; i++)
				{
					if (layerNames[i] == layerName)
					{
						return i;
					}
				}
			}
			return -1;
		}

		public static int GetMask(params string[] layerNames)
		{
			if (layerNames == null)
			{
				throw new ArgumentNullException("layerNames");
			}
			int mask = 0;
			foreach (string name in layerNames)
			{
				int layer = NameToLayer(name);
				if (layer != -1)
				{
					mask |= 1 << layer;
				}
			}
			return mask;
		}
	}
}
