/*
 * Runs a grid A* search over integer tiles spanning minX..maxX by minZ..maxZ, with Vector2.y
 * holding the z coordinate. Resize preallocates one Node per tile. Each search bumps searchId, and
 * NodeFromTile resets a node the first time a search touches it, so the pool is reused without
 * clearing. The IWorldCollision interface decides which tiles are walkable and gives each tile's
 * weight, and the caller's penalty function adds to that weight. On success the result list runs
 * from the reached tile back to the start. The search fails when the goal is blocked, the start
 * cannot be clamped into bounds, 5000 iterations pass, or the open set runs out.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Events;

namespace Princess.Game.World
{
	/// <summary>
	/// Find a path using the standard A* algorithm.
	/// </summary>
	public class PathFind : IPathFinder
	{
		private IWorldCollision collision;

		/// <summary>
		/// Keyed by CalcPriority, so f orders entries and h only separates entries with equal f.
		/// </summary>
		private PriorityQueue<float, Node> openSet = new PriorityQueue<float, Node>( 64 );

		private const int maxIterations = 5000;
		private const int maxNeighbors = 8;

		private class Node
		{
			public Node( float posX, float posY )
			{
				pos = new Vector2( posX, posY );
				// -1 never equals a live searchId, so the first lookup in any search resets the
				// node.
				lastSearchId = -1;
			}

			public int lastSearchId;

			public Node parent;
			public float gScore;
			public float hScore;
			public float fScore;

			public Vector2 pos { get; private set; }

			public bool isOpen;
			/// <summary>
			/// The node counts as closed only when this equals the current searchId, so marks left
			/// by older searches are ignored.
			/// </summary>
			public int closedId;

			public void Reset()
			{
				parent = null;
				gScore = 0;
				hScore = 0;
				fScore = 0;
				isOpen = false;
				closedId = 0;
			}
		}

		private float minX; // min x
		private float minZ; // min z
		private int width; // total width of world
		private int height; // total length of world

		private int iterationCount;

		private Node[,] nodes;

		public PathFind( float minX, float minZ, float maxX, float maxZ, IWorldCollision collision )
		{
			this.collision = collision;
			Resize( minX, minZ, maxX, maxZ );
			neighborOffsets = new Vector2[]
			{
				new Vector2(-1f, 0f),
				new Vector2(1f, 0f),
				new Vector2(0f,  -1f),
				new Vector2(0f, 1f),

				new Vector2(-1f, -1f),
				new Vector2(1f, -1f),
				new Vector2(-1f, 1f),
				new Vector2(1f,1f),

			};
			neighborWeights = new float[]
			{
				1f, 1f, 1f, 1f,
				1.4f, 1.4f, 1.4f, 1.4f,
			};
		}

		// 4 point
		public static float ManhattanDistance( Vector2 sourceTile, Vector2 targetTile )
		{
			// The rounded 4-way distance is compared with goalDistanceThreshold, so a threshold of
			// 0 requires reaching the goal tile exactly.
			return Mathf.Round( System.Math.Abs( sourceTile.x - targetTile.x ) + System.Math.Abs( sourceTile.y - targetTile.y ) );
		}

		// 8 point
		public static float Distance8Direction( Vector2 sourceTile, Vector2 targetTile )
		{
			var dx = (int)Mathf.Abs( targetTile.x - sourceTile.x );
			var dz = (int)Mathf.Abs( targetTile.y - sourceTile.y );
			if( dx == dz )
			{
				return dx * 1.4f;
			}
			else if( dx > dz )
			{
				// Diagonal steps cost 1.4 and straight steps cost 1. For example, dx=5 and dz=2
				// gives 2*1.4 + 3 = 5.8. The casts above truncate fractional offsets first.
				return dz * 1.4f + ( dx - dz );
			}
			else
			{
				return dx * 1.4f + ( dz - dx );
			}
		}

		private int searchId;
		private int maxOpen;
		private int maxClosed;

		private readonly Vector2[] neighborOffsets;
		private readonly float[] neighborWeights;

		public bool GetPath( Vector2 start, Vector2 goal, float goalDistanceThreshold, ref List<Vector2> result, Func<Vector2, float> getTilePathPenalty )
		{
			// Incremented first, so every node stamped by an earlier search now looks stale to
			// NodeFromTile.
			searchId++;

			var end = goal;
			if( collision.TestCollision( end ) )
			{
				return false;
			}

			// Clears the queue and statistics; the nodes themselves are reset lazily.
			Reset();

			var node = NodeFromTile( start );

			if( node == null )
			{
				// Clamps into the grid. For example, with minX=0 and width=10, a start at x=14
				// becomes x=9.
				var fixedStart = FixTileOutsideWorldBounds( start );
				Log.Warning( "Cannot create path starting from {0},{1}, adjusting to {2},{3}", start.x, start.y, fixedStart.x, fixedStart.y );

				node = NodeFromTile( fixedStart );
				if( node == null )
				{
					Log.Error( "Fixed path start tile is still wrong, adjusted from {0},{1} to {2},{3}!", start.x, start.y, fixedStart.x, fixedStart.y );
					return false;
				}
				start = fixedStart;
			}

			node.gScore = 0f;
			node.hScore = Heuristic( start, goal );
			node.fScore = node.hScore;
			node.isOpen = true;

			var priority = CalcPriority( node.fScore, node.hScore );
			openSet.Add( new KeyValuePair<float, Node>( priority, node ) );
			maxOpen = 1;

			iterationCount = 0;

			while ( openSet.Count > 0 )
			{
				// Counts dequeues, so the limit caps the nodes expanded rather than the path
				// length.
				if( ++iterationCount > maxIterations )
				{
					Log.Warning( "Path finding exceeded max iterations for path distance of {0} {1}", iterationCount, ( goal - start ).magnitude );
					return false;
				}

				// Take the next node off the priority queue
				var pair = openSet.Dequeue();
				node = pair.Value;

				node.isOpen = false;

				// The search ends at the first dequeued tile within the threshold, which is not
				// necessarily the goal itself.
				if( ManhattanDistance( node.pos, goal ) <= goalDistanceThreshold )
				{
					// The caller's list is cleared and filled from the reached tile back to the
					// start, with the start last.
					result.Clear();
					result.Add( node.pos );
					while ( node.parent != null )
					{
						node = node.parent;
						result.Add( node.pos );
					}

					openSet.Clear();
					return true;
				}

				node.closedId = searchId;
				maxClosed++;

				for ( int i = 0; i < maxNeighbors; i++ )
				{
					// move on to next node if this is not walkable
					if( collision.TestCollision( node.pos + neighborOffsets[i] ) )
						continue;

					var nodePos = node.pos + neighborOffsets[i];
					var neighbor = NodeFromTile( nodePos );
					if( neighbor == null )
						continue;

					// move on if this direction is closed
					if ( neighbor.closedId == searchId )
					{
						continue;
					}

					//calculate cost to this neighbor, and take into account any modifiers
					var cost = node.gScore + neighborWeights[i]
						* ( collision.GetPathWeight( nodePos ) + getTilePathPenalty( nodePos ) );

					bool update = false;
					bool added = false;
					if( !neighbor.isOpen )
					{
						added = true;
						neighbor.hScore = Heuristic( neighbor.pos, goal );
						update = true;
					}
					else if ( cost < neighbor.gScore )
					{
						update = true;
					}

					if ( update )
					{
						neighbor.parent = node;

						neighbor.gScore = cost;
						neighbor.fScore = neighbor.gScore + neighbor.hScore;
					}

					// Only newly opened nodes are enqueued; a cheaper route to an already open
					// node updates its parent and scores in place.
					if ( added )
					{
						neighbor.isOpen = true;
						var addPriority = CalcPriority( neighbor.fScore, neighbor.hScore );
						openSet.Add( new KeyValuePair<float, Node>( addPriority, neighbor ) );
						maxOpen = System.Math.Max(maxOpen, openSet.Count);
					}
				}
			}

			openSet.Clear();
			return false;
		}

		public void Resize( float minX, float minZ, float maxX, float maxZ )
		{
			this.minX = minX;
			this.minZ = minZ;
			// The +1 makes both bounds inclusive, so minX=-2 and maxX=2 give width 5.
			width = (int)( maxX - minX + 1 );
			height = (int)( maxZ - minZ + 1 );

			nodes = new Node[ width, height ];
			for ( float tileY = minZ; tileY <= maxZ; tileY++ )
			{
				for ( float tileX = minX; tileX <= maxX; tileX++ )
				{
					nodes[ (int)( tileX - minX ), (int)( tileY - minZ ) ] = new Node( tileX, tileY );
				}
			}
		}

		public Princess.Utils.Tuple<int, int> Stats()
		{
			return Princess.Utils.Tuple.Create<int, int>( maxOpen, maxClosed );
		}

		private Node NodeFromTile( Vector2 tile )
		{
			var x = (int)( tile.x - minX );
			var z = (int)( tile.y - minZ );
			// Tiles outside the grid return null, and callers treat them as unusable.
			if( x < 0 || x >= width || z < 0 || z >= height )
			{
				return null;
			}

			var result = nodes[ x, z ];

			if ( result.lastSearchId != searchId )
			{
				result.Reset();
				result.lastSearchId = searchId;
			}

			return result;
		}

		private Vector2 FixTileOutsideWorldBounds( Vector2 tile )
		{
			var x = (int)( tile.x - minX );
			var z = (int)( tile.y - minZ );
			if( x >= width )
				x = width-1;
			if( x < 0 )
				x = 0;
			if( z >= height )
				z = height-1;
			if( z < 0 )
				z = 0;
			return new Vector2( x + minX, z + minZ );
		}

		private static float Heuristic( Vector2 start, Vector2 end )
		{
			return Distance8Direction( start, end );
		}

		// Add h value to f, then sort the result into a single value. Useful for priority queues Support range maximum to 9999
		private static float CalcPriority( float f, float h )
		{
			// The value is still returned after the warning, but an h of 10000 or more reaches
			// into the next f band and can reorder entries.
			if( h >= 10000f )
				Log.Warning( "Exceeded priority range for h!" );
			return ( f * 10000 ) + h;
		}

		private void Reset()
		{
			openSet.Clear();
			maxOpen = 0;
			maxClosed = 0;
		}
	}
}
