namespace Princess.Utils
{
	/// <summary>
	/// A set of bit flags packed in one int. A struct, so a field of this type needs no
	/// construction and a copy does not share changes. "Set" tests need every bit of the mask.
	/// </summary>
	public struct BitFlags
	{
		private int flags;

		public BitFlags(int flags)
		{
			this.flags = flags;
		}

		public int GetInt()
		{
			return flags;
		}

		/// <summary>
		/// Turns on every bit of mask.
		/// </summary>
		public void SetInt(int mask)
		{
			flags |= mask;
		}

		/// <summary>
		/// Turns off every bit of mask.
		/// </summary>
		public void ClearInt(int mask)
		{
			flags &= ~mask;
		}

		/// <summary>
		/// Turns the bits of mask on when value is true, off when false.
		/// </summary>
		public void SetValueInt(bool value, int mask)
		{
			if (value)
			{
				SetInt(mask);
			}
			else
			{
				ClearInt(mask);
			}
		}

		/// <summary>
		/// True when every bit of mask is on (so always true for 0).
		/// </summary>
		public bool IsSetInt(int mask)
		{
			return (flags & mask) == mask;
		}

		/// <summary>
		/// True when no bit of mask is on.
		/// </summary>
		public bool IsClearInt(int mask)
		{
			return (flags & mask) == 0;
		}

		public override string ToString()
		{
			return flags.ToString();
		}
	}
}
