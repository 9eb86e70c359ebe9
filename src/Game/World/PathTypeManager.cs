/*
 * Maps single-letter path type ids to byte movement weights in one static dictionary shared by the
 * whole process. The named properties read fixed ids from it, and Add can overwrite them at run
 * time.
 */
using System.Collections.Generic;
using UnityEngine;
using Princess.Utils;

namespace Princess.Game.World
{
	public static class PathTypeManager
	{
		private static Dictionary<string, byte> pathTypeMapping;

		static PathTypeManager()
		{
			pathTypeMapping = new Dictionary<string, byte>()
			{
				{"R",1},
				{"D",2},
				{"B",6},
				{"N",12},
				{"I",36},
			};
		}

		public static byte RoadWeight
		{
			get { return pathTypeMapping["R"]; }
		}
		public static byte EntityInternalWeight
		{
			get { return pathTypeMapping["I"]; }
		}
		public static byte EntityBorderWeight
		{
			get { return pathTypeMapping["B"]; }
		}
		public static byte EntityNeutralWeight
		{
			get { return pathTypeMapping["N"]; }
		}
		public static byte DefaultWeight
		{
			get { return pathTypeMapping["D"]; }
		}
		/// <summary>
		/// This is an alias, so it follows any later change to the "N" weight made through Add.
		/// </summary>
		public static byte ChunkDefaultWeight
		{
			get { return EntityNeutralWeight; }
		}

		public static void Add( string id, byte weight )
		{
			// Replaces the weight of an existing id rather than failing on it.
			pathTypeMapping[id] = weight;
		}

		public static byte GetPathWeight( string id )
		{
			// The dictionary indexer throws KeyNotFoundException for an unknown id; TranslatePath
			// behaves the same way.
			return pathTypeMapping[id];
		}

		public static byte[] TranslatePath( List<string> path )
		{
			// The output array has the same length and order as the list; for example, ["R","D"]
			// gives [1,2] with the default table.
			var result = new byte[path.Count];
			for( int i = 0; i < path.Count; ++i )
			{
				var id = path[i];
				result[i] = pathTypeMapping[id];
			}
			return result;
		}
	}
}
