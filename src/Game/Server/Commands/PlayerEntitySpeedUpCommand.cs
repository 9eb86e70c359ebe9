/*
 * Speeds up an entity. SimulateResponse looks the entity up by Request.ClientEntityId and takes
 * its state machine's SpeedUpCost. It parses that cost into an amount and a resource uid and
 * subtracts the amount from that resource in the delta.
 */
using Boomlagoon.JSON;

using Princess.Game.Data;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Data.Items;
using Princess.Game.World.Module;
using Princess.Game.World;
using Princess.Utils;


namespace Princess.Game.Server.Commands
{
	public class PlayerEntitySpeedUpCommand : GameCommand<PlayerEntitySpeedUpRequest, PlayerEntitySpeedUpResponse>
	{
		public const string ACTION = "player.entity.speedUp";
		
		#region MessageCommand Overrides
		public override CommandResponse SimulateResponse()
		{

			// The lookup uses ClientEntityId, a separate property from the EntityId that is sent
			// to the server.
			Entity entity = Service.Get<World.Location>().GetEntity(Request.ClientEntityId);

			// With no state machine module the cost stays empty, and that empty string is still
			// passed to ParseReward.
			string speedUpCost = string.Empty;
			EntityStateMachineModule entityStateMachineModule = entity.StateMachine;
			if (entityStateMachineModule != null)
			{
				speedUpCost = entityStateMachineModule.SpeedUpCost;
			}

			int amount;
			string uid;
			GameData.ScalarOperation operation;
			GameData.ParseReward(speedUpCost, out amount, out uid, out operation);
			Response.Messages.Delta.ModifyScalar(uid, -amount);

			return Response;
		}
		#endregion
		
		#region Constructors
		/// <summary>
		/// The constructor fills only EntityId and PlayerId on the request.
		/// </summary>
		public PlayerEntitySpeedUpCommand(long entityId, string playerId, OnCompleteCallback callback) : base(ACTION, new PlayerEntitySpeedUpRequest(), new PlayerEntitySpeedUpResponse())
		{
			Request.EntityId = entityId;
			Request.PlayerId = playerId;

			AddCompleteCallback(callback);
		}
		#endregion
		
	}
}
