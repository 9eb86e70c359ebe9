using System;
using System.Collections.Generic;
using UnityEngine;

namespace Princess.Game.World
{
	/// <summary>
	/// Generic interface for finding paths through a 2D context
	/// </summary>
	public interface IPathFinder
	{
		/// <summary>
		/// Finds the shortest passable path between two points on a 2D board.
		/// </summary>
		/// <param name="start">Start of the path</param>
		/// <param name="goal">End of the path</param>
		/// <param name="threshold">Agent size</param>
		/// <param name="result">Resulting list of points of the path</param>
		/// <param name="getTilePathPenalty">Optional function for path penalty, the further the result is above 1, the more penalty applied to avoid that tile</param>
		/// <returns>True if a valid path was found, false otherwise</returns>
		bool GetPath( Vector2 start, Vector2 goal, float threshold, ref List<Vector2> result, Func<Vector2, float> getTilePathPenalty );
	}

	/// <summary>
	/// Tile queries a path finder can use for bounds, blocking and edge weight.
	/// </summary>
	public interface IWorldCollision
	{
		/// <summary>
		/// Test if a tile is outside the world boundary or in a null data area.
		/// </summary>
		/// <param name="tile">The tile to check.</param>
		/// <returns>True if the tile is outside the boundary, false otherwise.</returns>
		bool TestBoundary( Vector2 tile );

		/// <summary>
		/// Test if a tile is impassable.
		/// </summary>
		/// <param name="tile">The tile to check.</param>
		/// <returns>True if the tile is impassable, false otherwise.</returns>
		bool TestCollision( Vector2 tile );

		/// <summary>
		/// Test if a tile is closer to an impassable barrier.
		/// </summary>
		/// <param name="tile">The tile to check.</param>
		/// <returns>A value between 0.0 and 1.0 for how close to what you might consider an edge.</returns>
		float GetPathWeight( Vector2 tile );
	}
}
