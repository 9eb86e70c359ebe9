/*
 * Builds the request that unlocks a content group, optionally naming the chunk entity that was
 * unlocked, and can fake the server reply for local simulation. The simulated reply raises the
 * group's scalar by the chunk's unlock level. It also spawns the group's initial world-state
 * entity, centred on where the chunk stood or on a configured spawn point. If the chunk has an
 * owner, it then passes the reply through the collect simulation for that owner. A chunk id of 0
 * means no chunk, both here and in the request payload.
 */
using Boomlagoon.JSON;
using UnityEngine;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Utils;

namespace Princess.Game.Server.Commands.Player
{
	public class PlayerContentUnlockAndCollectCommand : GameCommand<PlayerContentUnlockAndCollectRequest, PlayerContentUnlockAndCollectResponse>
	{
		public const string ACTION = "player.content.unlock";
		
		public PlayerContentUnlockAndCollectCommand(string contentGroupUid, long chunkUnlockedId, string playerId, AbstractCommand<PlayerContentUnlockAndCollectRequest, PlayerContentUnlockAndCollectResponse>.OnCompleteCallback callback)
			: base(ACTION, new PlayerContentUnlockAndCollectRequest(), new PlayerContentUnlockAndCollectResponse())
		{
			Request.ContentGroupUid = contentGroupUid;
			Request.ChunkUnlockedId = chunkUnlockedId;
			Request.PlayerId = playerId;
			AddCompleteCallback( callback );
		}
		
		public override CommandResponse SimulateResponse()
		{
			ContentGroupItem item = Service.Get<GameData>().GetItem<ContentGroupItem>(Request.ContentGroupUid);
			
			// Stays 1 when no chunk id was given or the location has no entity with that server
			// instance id.
			int level = 1;
			Entity entity = null;
			if(Request.ChunkUnlockedId != 0)
			{
				entity = Service.Get<Location>().GetEntityByServerInstanceId(Request.ChunkUnlockedId);
				if(entity != null)
				{
					level = entity.Item.UnlockLevel;
				}
			}
			
			Response.Messages.Delta.ModifyScalar(item.Uid, level);
			
			Vector2 position;
			if(entity != null)
			{
				// Centre of the chunk is its tile position plus half its footprint, then rounded.
				// For example, tile (10,4) with footprint (3,3) gives (11.5,5.5), which
				// Convert.ToInt32 rounds half to even, giving (12,6).
				Vector2 oldEntityPosition = GameWorld.GetTilePosition(entity.Position) + entity.Footprint / 2;
				position = new Vector2(System.Convert.ToInt32(oldEntityPosition.x), System.Convert.ToInt32(oldEntityPosition.y));
			} 
			else 
			{
				ConstantItem conItem = Service.Get<GameData>().GetItem<ConstantItem>("INITIAL_WORLD_STATE_ENTITY_SPAWN_POSITION");
				if(conItem != null && !string.IsNullOrEmpty(conItem.Value))
				{
					// The constant holds two space-separated integers, x then y.
					string[] coords = conItem.Value.Split(' ');
					position = new Vector2(System.Convert.ToInt32(coords[0]), System.Convert.ToInt32(coords[1]));
				}				
				else
				{
					position = Vector2.zero;
				}
			}
			
			EntityItem worldState = Service.Get<GameData>().GetItem<EntityItem>(item.InitialWorldStateEntity);
			if(worldState != null)
			{
				// Moves from the centre point to the entity's corner so the new entity is centred
				// there. For example, centre (12,6) with footprint (4,2) gives (10,5).
				position -= worldState.Footprint/2;
			}
			
			EntityServerData data = ServerAPISimulation.BuildServerEntity(item.InitialWorldStateEntity, position);
			Response.Messages.Delta.Entities.Add( ServerAPISimulation.BuildEntityDelta(data, 1) );
			
			if(entity != null)
			{
				EntityChunkModule chunkModule = entity.GetModule<EntityChunkModule>();
				if(chunkModule != null && chunkModule.Owner != null)
				{
					// The collect simulation receives the response built so far, including the
					// scalar and spawn delta, and its return value replaces Response.
					Response = PlayerEntityCollectCommand.SimulateEntityCollectResponse(Response, chunkModule.Owner);
				}
			}
			
			Response.Status = 0;
			return Response;
		}
	}
	
	public class PlayerContentUnlockAndCollectRequest : PlayerIdRequest
	{
		public PlayerContentUnlockAndCollectRequest()
		{
			
		}
		
		public string ContentGroupUid { get; set; }
		public long ChunkUnlockedId { get; set; }
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			
			json["playerId"]  	 = PlayerId;
			if(ContentGroupUid != null)
				json["contentGroupUid"] 	 = ContentGroupUid;
			// A chunk id of 0 is left out of the payload, matching the simulation's reading of 0
			// as no chunk.
			if(ChunkUnlockedId != 0)
				json["contentGroupChunkId"]  = ChunkUnlockedId;
			
			return json;
		}
	}
	
	public class PlayerContentUnlockAndCollectResponse : CommandResponse
	{
		public PlayerContentUnlockAndCollectResponse() { }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson (json);
		}
	}
}
