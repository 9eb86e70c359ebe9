using Princess.Game.World;
using Princess.Utils;
using UnityEngine;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The tile checks FootprintObject makes for each cell of a placement (Location.TileHasCollision
	/// and TileHasContentCollision, over TerrainVisuals), fed the way Entity registers its visual
	/// footprint: centre position, size in tiles, content group.
	/// </summary>
	public class FootprintOccupancyTests
	{
		static Location NewLocation()
		{
			EngineHost.Reset();
			Service.ResetAll();
			var location = new Location();
			location.CreateTerrainVisuals();
			return location;
		}

		// As Entity.ShowVisualFootprint passes it: Position + FootprintCenter.
		static void Show(Location location, int id, int tileX, int tileY, int width, int height, string contentGroup)
		{
			Vector3 position = GameWorld.GetWorldPosition(new Vector2(tileX, tileY));
			Vector3 centre = position + new Vector3(width * 10f, 0f, height * 10f) * 0.5f;
			location.AddVisualFootprint(id, centre, new Vector2(width, height), contentGroup, false);
		}

		[Fact]
		public void CellsUnderAPlacedFootprintAreRefusedUntilItsLastOccupantLeaves()
		{
			Location location = NewLocation();
			try
			{
				Show(location, 1, 3, 3, 2, 2, null);

				Assert.True(location.TileHasCollision(new Vector2(3, 3)));
				Assert.True(location.TileHasCollision(new Vector2(4, 4)));
				Assert.False(location.TileHasCollision(new Vector2(5, 3)));
				Assert.False(location.TileHasCollision(new Vector2(3, 2)));

				// An overlapping footprint shares tile (4,4); it stays taken until both are gone.
				Show(location, 2, 4, 4, 1, 1, null);
				location.RemoveVisualFootprint(1, true);
				Assert.False(location.TileHasCollision(new Vector2(3, 3)));
				Assert.True(location.TileHasCollision(new Vector2(4, 4)));
				location.RemoveVisualFootprint(2, true);
				Assert.False(location.TileHasCollision(new Vector2(4, 4)));

				// Re-registering an id moves the footprint rather than adding a second one.
				Show(location, 3, 0, 0, 1, 1, null);
				Show(location, 3, 8, 8, 1, 1, null);
				Assert.False(location.TileHasCollision(new Vector2(0, 0)));
				Assert.True(location.TileHasCollision(new Vector2(8, 8)));
			}
			finally
			{
				location.Dispose();
				EngineHost.Reset();
			}
		}

		[Fact]
		public void ACellNextToAnotherContentGroupIsRefusedAndPaintOutlivesItsFootprintUnlessDeleted()
		{
			Location location = NewLocation();
			try
			{
				Show(location, 1, 3, 3, 2, 2, "town");

				Assert.Equal("town", location.ContentGroupForTile(new Vector2(4, 4)));
				// Tile (5,5) touches (4,4) diagonally.
				Assert.True(location.TileHasContentCollision(new Vector2(5, 5), "garden"));
				Assert.False(location.TileHasContentCollision(new Vector2(5, 5), "town"));
				Assert.False(location.TileHasContentCollision(new Vector2(6, 6), "garden"));

				// A construction footprint's paint reads as empty when construct tiles are ignored.
				location.SetConstructionFootprint(1);
				Assert.Null(location.ContentGroupForTile(new Vector2(4, 4), true));

				// Removed without deleting its tiles, the paint stays for the building that
				// replaces it; removed with deletion, it goes.
				location.RemoveVisualFootprint(1, false);
				Assert.False(location.TileHasCollision(new Vector2(4, 4)));
				Assert.Equal("town", location.ContentGroupForTile(new Vector2(4, 4), true));
				Show(location, 2, 3, 3, 2, 2, "town");
				location.RemoveVisualFootprint(2, true);
				Assert.Null(location.ContentGroupForTile(new Vector2(4, 4)));
			}
			finally
			{
				location.Dispose();
				EngineHost.Reset();
			}
		}
	}
}
