/*
 * Starts an entity by its server instance id. SimulateResponse deducts a cost in the delta. For a
 * ChunkItem it uses the item's own cost; for any other entity it uses the cost of the current
 * sequence step in its EntityStateMachineModule.
 */
using Boomlagoon.JSON;

using Princess.Game.Data;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Data.Items;
using Princess.Game.World;
using Princess.Utils;

namespace Princess.Game.Server.Commands
{
	public class PlayerEntityStartCommand : GameCommand<PlayerEntityStartRequest, PlayerEntityStartResponse>
	{
		public const string ACTION = "player.entity.start";
		
		#region MessageCommand Overrides
		public override CommandResponse SimulateResponse()
		{
			Entity entity = Service.Get<World.Location>().GetEntityByServerInstanceId(Request.EntityId);
			EntityItem entityItem = entity.Item;

			ChunkItem chunkItem = entityItem as ChunkItem;

			if(chunkItem != null)
			{
				Response.Messages.Delta.ApplyRewardScalars(chunkItem.Cost, isAddition: false);
			}
			else
			{
				// Non-chunk entities are charged for the step their state machine is on now, not
				// for a fixed item cost.
				System.Collections.ObjectModel.ReadOnlyCollection<string> cost = entity.GetModule<World.Module.EntityStateMachineModule>().CurrentSequenceStep.Cost;
				Response.Messages.Delta.ApplyRewardScalars(cost, isAddition: false);
			}

			return Response;
		}
		#endregion
		
		#region Constructors
		public PlayerEntityStartCommand(long entityId, string playerId, OnCompleteCallback callback) : base(ACTION, new PlayerEntityStartRequest(), new PlayerEntityStartResponse())
		{
			Request.EntityId = entityId;
			Request.PlayerId = playerId;

			AddCompleteCallback(callback);
		}
		#endregion
	}
}
