/*
 * Exception thrown when a loaded prefab lacks the UIPanel it needs.
 */
using System;

namespace Princess.Game.UX
{
	public class MissingUIPanelException : InvalidOperationException
	{
		public MissingUIPanelException(string prefabName) : base(string.Format("Missing UIPanel in {0}", prefabName))
		{
		}
	}

}
