/*
 * Shows or hides an entity's Unity object from a player-data scalar whose name is the entity's
 * UID. The object is active when the value is 1 or more and inactive otherwise.
 */
using UnityEngine;
using Princess.Game.Asset;
using Princess.Utils;
using Princess.Game.Events;
using Princess.Utils.Diagnostics;
using Princess.Game.Player;

namespace Princess.Game.World.Module
{
	public class HideEntityOnScalarModule : Princess.Utils.Module<Entity>
	{

		public HideEntityOnScalarModule()
		{

		}

		public override void Attach()
		{
			Service.Get<PlayerData>().ScalarEventHandler( Owner.UID ).Changed += PlayerScalarChanged;
		}

		public override void Detach()
		{
			// Must use the same UID key and handler as Attach for the removal to match.
			Service.Get<PlayerData>().ScalarEventHandler( Owner.UID ).Changed -= PlayerScalarChanged;
		}

		private void PlayerScalarChanged( string scalar, int oldvalue, int newvalue )
		{
			if( scalar != Owner.UID )
				return;

			// An entity without a Unity object yet is left alone.
			if( Owner.UnityObject == null )
				return;

			Owner.UnityObject.SetActive( newvalue >= 1 );
		}
	}
}
