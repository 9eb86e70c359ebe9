/*
 * Exception whose message names the prefab, and prints NULL for a null name.
 */
using System;

namespace Princess.Utils
{
	public class InvalidPrefabException : Exception
	{
		public InvalidPrefabException (string prefabName) : base (string.Format ("Invalid prefab: {0}", prefabName != null ? prefabName : "NULL"))
		{
		}
	}
}
