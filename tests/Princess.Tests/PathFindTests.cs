using System.Collections.Generic;
using Princess.Game.World;
using UnityEngine;
using Xunit;

namespace Princess.Tests
{
	public class PathFindTests
	{
		/// <summary>
		/// A small walk grid answering the pathfinder's collision queries the way Location does:
		/// tiles outside the bounds and blocked tiles collide, walkable ones weigh 1.
		/// </summary>
		class Grid : IWorldCollision
		{
			readonly int width;
			readonly int height;
			public readonly HashSet<Vector2> Blocked = new HashSet<Vector2>();

			public Grid(int width, int height)
			{
				this.width = width;
				this.height = height;
			}

			public bool TestBoundary(Vector2 tile)
			{
				return tile.x < 0 || tile.y < 0 || tile.x >= width || tile.y >= height;
			}

			public bool TestCollision(Vector2 tile)
			{
				return TestBoundary(tile) || Blocked.Contains(tile);
			}

			public float GetPathWeight(Vector2 tile)
			{
				return 1f;
			}
		}

		// Called as EntityPathingModule calls it: exact tile (threshold 0.1), path read goal-first.
		static bool FindPath(Grid grid, Vector2 start, Vector2 goal, out List<Vector2> path)
		{
			var finder = new PathFind(0, 0, 4, 4, grid);
			path = new List<Vector2>();
			return finder.GetPath(start, goal, 0.1f, ref path, tile => 0f);
		}

		static void AssertConnected(List<Vector2> path)
		{
			for (int i = 1; i < path.Count; ++i)
			{
				Vector2 step = path[i] - path[i - 1];
				Assert.True(Mathf.Abs(step.x) <= 1f && Mathf.Abs(step.y) <= 1f && step != Vector2.zero);
			}
		}

		[Fact]
		public void APathIsFoundFromGoalBackToStartTakingDiagonalsOnAnOpenGrid()
		{
			List<Vector2> path;
			Assert.True(FindPath(new Grid(5, 5), new Vector2(0, 0), new Vector2(4, 4), out path));

			Assert.Equal(new[] { new Vector2(4, 4), new Vector2(3, 3), new Vector2(2, 2), new Vector2(1, 1), new Vector2(0, 0) }, path);
		}

		[Fact]
		public void APathDetoursThroughTheGapAndNeverEntersABlockedTile()
		{
			// A wall down column 2 with its only gap at the top row.
			var grid = new Grid(5, 5);
			for (int y = 0; y < 4; ++y)
			{
				grid.Blocked.Add(new Vector2(2, y));
			}

			List<Vector2> path;
			Assert.True(FindPath(grid, new Vector2(0, 0), new Vector2(4, 0), out path));

			Assert.Equal(new Vector2(4, 0), path[0]);
			Assert.Equal(new Vector2(0, 0), path[path.Count - 1]);
			Assert.Contains(new Vector2(2, 4), path);
			Assert.DoesNotContain(path, tile => grid.Blocked.Contains(tile));
			AssertConnected(path);
		}

		[Fact]
		public void NoPathToABlockedOrWalledOffGoalButDiagonalsMaySlipBetweenTwoBlockedCorners()
		{
			var grid = new Grid(5, 5);
			List<Vector2> path;

			grid.Blocked.Add(new Vector2(4, 4));
			Assert.False(FindPath(grid, new Vector2(0, 0), new Vector2(4, 4), out path));

			// A full wall across column 2.
			for (int y = 0; y < 5; ++y)
			{
				grid.Blocked.Add(new Vector2(2, y));
			}
			Assert.False(FindPath(grid, new Vector2(0, 0), new Vector2(4, 0), out path));
			Assert.Empty(path);

			// Only the tile stepped onto is tested, so a diagonal step between two blocked
			// orthogonal neighbours is allowed.
			grid = new Grid(5, 5);
			grid.Blocked.Add(new Vector2(1, 0));
			grid.Blocked.Add(new Vector2(0, 1));
			Assert.True(FindPath(grid, new Vector2(0, 0), new Vector2(1, 1), out path));
			Assert.Equal(new[] { new Vector2(1, 1), new Vector2(0, 0) }, path);
		}
	}
}
