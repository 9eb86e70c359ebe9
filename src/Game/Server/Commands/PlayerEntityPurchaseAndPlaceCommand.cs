/*
 * Buys an entity and places it on a tile. SimulateResponse predicts the server's reply. Placement
 * rewards are added to the delta and the reward list, and the response entity gets a new server
 * key and the item uid. A character reward entity is added on the same tile when the player lacks
 * that character, and the item's cost is subtracted last.
 */
using Boomlagoon.JSON;

using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.World;
using Princess.Utils;
using Princess.Game.Data.Json;

using System;

using UnityEngine;

namespace Princess.Game.Server.Commands
{
	public class PlayerEntityPurchaseAndPlaceCommand : GameCommand<PlayerEntityPurchaseAndPlaceRequest, PlayerEntityPurchaseAndPlaceResponse>
	{
		public const string ACTION = "player.entity.purchaseAndPlace";
		
		#region Constructors
		/// <summary>
		/// The first two entries of tile are used as x and y, both in the request JSON and for the
		/// simulated reward entity.
		/// </summary>
		public PlayerEntityPurchaseAndPlaceCommand(string entityUid, int[] tile, string playerId, OnCompleteCallback callback) : base(ACTION, new PlayerEntityPurchaseAndPlaceRequest(), new PlayerEntityPurchaseAndPlaceResponse())
		{
			Request.EntityUid = entityUid;
			Request.Tile = tile;
			Request.PlayerId = playerId;

			AddCompleteCallback(callback);
		}
		#endregion
		
		#region GameCommand Overrides
		public override CommandResponse SimulateResponse()
		{
			EntityItem entityItem;
			Service.Get<GameData>().TryGetItem<EntityItem>(Request.EntityUid, out entityItem);

			// Rewards go both into the scalar delta and into Messages.Rewards, and only when the
			// item lists at least one.
			if ((entityItem != null) && (entityItem.PlacementRewards != null) && (entityItem.PlacementRewards.Count > 0))
			{
				Response.Messages.Delta.ApplyRewardScalars(entityItem.PlacementRewards, isAddition: true);
				Response.Messages.Rewards.AddValueKeyPairs(entityItem.PlacementRewards);
			}

			// A new server entity id is requested once for the bought entity and again below for a
			// reward entity.
			CmdResponse.Entity.Key = Service.Get<World.Location>().GetServerEntityIdForNewEntity();
			CmdResponse.Entity.Uid = entityItem.Uid;

			// The reward entity is added only when the item names a character and
			// ServerAPISimulation reports the player does not already have it.
			if (!String.IsNullOrEmpty(entityItem.CharacterReward) && !ServerAPISimulation.PlayerHasCharacter(entityItem.CharacterReward))
			{
				EntityServerData rewardEntity = new EntityServerData();
				rewardEntity.Key = Service.Get<World.Location>().GetServerEntityIdForNewEntity();
				rewardEntity.Uid = entityItem.CharacterReward;
				rewardEntity.Tile = new Vector2(Request.Tile[0], Request.Tile[1]);
				Response.Messages.Delta.Entities.Add(ServerAPISimulation.BuildEntityDelta(rewardEntity, 1));
			}

			// The cost is read through the IMarketItem interface and applied as a subtraction.
			Response.Messages.Delta.ApplyRewardScalars(((IMarketItem)entityItem).Cost, isAddition: false);

			return Response;
		}
		#endregion
	}
}
