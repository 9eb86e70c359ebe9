/*
 * Integration test that walks through every location item in game data, waiting for each switch of
 * the current location to finish before it asserts that the world reports a non-null current
 * location. After the last location and a two-second pause, it marks the tests done.
 */
using System.Collections;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Test.Integration;
using UnityEngine;

namespace Princess.Game.Controllers.GameStates
{
	public class LocationTestState : TestState
    {
		public LocationTestState() : base()
		{
		}

		public override void StartTest()
		{
			Service.Get<GameEvents>().StartCoroutine(LoadAllLocations());
		}
		
		private IEnumerator LoadAllLocations()
		{
			var locations = Service.Get<Data.GameData>().GetItemsByType<LocationItem>();
		
			foreach (LocationItem item in locations)
			{
				yield return Service.Get<GameEvents>().StartCoroutine(
					Service.Get<GameWorld>().SetCurrentLocation(item.Uid));
					
				// Locations tagged @UNUSED are still loaded, but the null check and the
				// end-of-frame wait are skipped for them.
				if (item.HasTag("@UNUSED"))
					continue;

                Location loc = Service.Get<GameWorld>().CurrentLocation;
                Assert.NotNull(loc, "CurrentLocation is null");
				
				yield return(new WaitForEndOfFrame());
			}

			yield return new WaitForSeconds(2f);

			TestsDone = true;
		}
    }
}
