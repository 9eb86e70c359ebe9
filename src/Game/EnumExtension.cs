/*
 * True when every bit of flag is set in inFlags after both convert to int; a zero flag always
 * passes.
 */
using System;


namespace Princess.Game
{
	public static class EnumExtension
	{
		public static bool IsSetInt (this Enum inFlags, Enum flag)
		{
			int iFlag = Convert.ToInt32 (flag);
			int iInFlags = Convert.ToInt32 (inFlags);
			
			return (iInFlags & iFlag) == iFlag;
		}
	}
}
