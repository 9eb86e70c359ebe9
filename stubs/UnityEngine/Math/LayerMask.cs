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
	}
}
