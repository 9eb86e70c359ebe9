using System.Collections;
using UnityEngine;
using Princess.Game.Controllers.GameStates;
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Utils.Diagnostics;
using Princess.Utils.State;
using Boomlagoon.JSON;
using Princess.Game.Cameras;
using Princess.Utils;

namespace Princess.Game.World
{
	/// <summary>
	/// Holds the player's location data and loads the current location into the world.
	/// </summary>
	public class GameWorld 
	{
		/// <summary>
		/// Gets the location the player is currently in.
		/// </summary>
		public virtual Location CurrentLocation { get; private set; }
		public bool IsLoading { get; private set; }
		
		public Bounds WorldBounds { get; private set; }
		
		LocationData locationData;
		
		public Vector2 CellBounds;
		public float CellSize = 1.0f;
		public Vector2 CellCount = new Vector2(256, 256);
		
		/// <summary>
		/// The current location's resource impact factor applied to local resource consumption.
		/// </summary>
		public int ResourceImpact
		{
			get
			{
				return CurrentLocation != null ? CurrentLocation.ResourceImpact : 0;
			}
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="GameWorld"/> class.
		/// </summary>
		public GameWorld()
		{
			locationData = new LocationData();
		
			IsLoading = false;
		}
		
		/// <summary>
		/// Loads the location data from the specified json.
		/// </summary>
		public void LoadLocationData(JSONObject json)
		{
			if(json == null)
			{
				return;
			}
			
			((IPersistable)locationData).Load(json);
		}

		/// <summary>
		/// Saves the location data into the specified json.
		/// </summary>
		public void SaveLocationData(JSONObject json)
		{	
			((IPersistable)locationData).Save(json);
		}
		
		/// <summary>
		/// Coroutine that unloads the current location, loads the named one and makes it current.
		/// IsLoading stays true for the whole run and is cleared on both the failure exit and the
		/// normal end.
		/// </summary>
		public IEnumerator SetCurrentLocation(string travelDestination, IState nextState = null)
		{
			IsLoading = true;
			
			Service.Get<GameEvents>().FireEvent(GameEventType.LOADING_UPDATE, 0.25f, "Loading World");

			// Unload the current location.
			if (CurrentLocation != null)
			{
				// The old location must finish unloading before the new one starts loading, so
				// this waits on the unload coroutine rather than running it alongside.
				yield return Service.Get<GameEvents>().StartCoroutine( CurrentLocation.Unload() );

				CurrentLocation.IsCurrentLocation = false;
			}
			
			Location playerLoc = locationData.GetLocation(travelDestination);
			// A location with no base data is rebuilt from the base data for this destination and
			// then fetched again, because the load replaces what GetLocation returns.
			if (playerLoc == null || !playerLoc.HasBaseData ) 
			{
				yield return Service.Get<GameEvents>().StartCoroutine(locationData.LoadFromBaseData(travelDestination));
				playerLoc = locationData.GetLocation(travelDestination);
			}
			// When the base data load also gives no location, the switch ends here with
			// CurrentLocation left unchanged and LOADING_END never fired.
			if(playerLoc == null)
			{
				Log.Error("Failed to create location: {0}", travelDestination);
				IsLoading = false;
				yield break;
			}
			
			// Only one Location is registered as a service at a time, so the previous one is
			// cleared before the new one is set.
			Service.Clear<Location>();
			Service.Set (playerLoc);
			
			var target = playerLoc.CameraTarget;
			// The camera target is a 2D point on the ground plane, so its y becomes world z and
			// height is 0.
			Service.Get<LocationCamera>().Initialize(new Vector3(target.x, 0, target.y), playerLoc.CameraDistance, 10.0f);
			
			// Set the current location to the new location.
			CurrentLocation = playerLoc;
			Service.Get<PlayerData>().CurrentLocation = CurrentLocation.Name;
			
			yield return Service.Get<GameEvents>().StartCoroutine( CurrentLocation.LoadChunks() );
			// The skirt loads without being awaited, so it may still be running while entities and
			// the daily challenge load.
			Service.Get<GameEvents>().StartCoroutine ( CurrentLocation.LoadSkirt () );
			yield return Service.Get<GameEvents>().StartCoroutine( CurrentLocation.LoadEntities() );
			// Stale entities are only cleaned after LoadEntities has finished, so the full set is
			// in place first.
			CurrentLocation.CleanStaleEntities();
			yield return Service.Get<GameEvents>().StartCoroutine( CurrentLocation.LoadDailyChallenge() );
			
			CurrentLocation.IsCurrentLocation = true;
			
			Service.Get<GameEvents>().FireEvent(GameEventType.LOADING_UPDATE, 1.0f, "Complete");
			Service.Get<GameEvents>().FireEvent(GameEventType.LOADING_END);
			Service.Get<GameEvents>().FireEvent(GameEventType.LOCATION_LOADED);

			if (nextState != null)
			{
				Service.Get<GameStateMachine>().SetState(nextState);
			}
			
			IsLoading = false;
			
			// JSON data is released last, after every load step and the state change have used it.
			CurrentLocation.ReleaseJsonData();
		}
		
		/// <summary>
		/// World positions map onto 10-unit tiles using x and z, and negative values floor
		/// downward. For example, (25, 0, -3) gives tile (2, -1).
		/// </summary>
		public static Vector2 GetTilePosition(Vector3 worldPosition)
		{
			const float TILE_SIZE = 10.0f;
			return new Vector2(Mathf.FloorToInt(worldPosition.x / TILE_SIZE), Mathf.FloorToInt(worldPosition.z / TILE_SIZE));
		}
		
		/// <summary>
		/// The inverse of GetTilePosition gives the tile's minimum corner at height 0, not its
		/// centre. The (int) cast truncates fractional tiles toward zero, so tile (2.7, -1) gives
		/// (20, 0, -10).
		/// </summary>
		public static Vector3 GetWorldPosition(Vector2 tile)
		{
			const float TILE_SIZE = 10.0f;
			
			return new Vector3((int)tile.x * TILE_SIZE, 0, (int)tile.y * TILE_SIZE);
		}
	}
}
