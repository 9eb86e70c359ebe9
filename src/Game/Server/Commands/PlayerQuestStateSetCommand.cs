using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Utils;

namespace Princess.Game.Server.Commands
{
	/// <summary>
	/// Complete a quest. Update the player record with all the information
	/// regarding the new player data due to the quest completion
	/// </summary>
	public class PlayerQuestStateSetCommand : GameCommand<PlayerQuestStateSetRequest, PlayerQuestStateSetResponse>
	{
		/// <summary>
		/// Test command that sets a quest state directly.
		/// </summary>
		public const string					ACTION					= "player.quest.state.set";
		
		public PlayerQuestStateSetCommand(string questUid, int questState, string playerId, OnCompleteCallback callback)
			: base(ACTION, new PlayerQuestStateSetRequest(), new PlayerQuestStateSetResponse())
		{
			Request.QuestUid = questUid;
			Request.QuestState = questState;

			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}
		
		public override CommandResponse SimulateResponse()
		{
			// Simulation looks up the quest metadata by uid; the lookup's success is not checked.
			QuestItem quest;
			Service.Get<GameData>().TryGetItem<QuestItem>( Request.QuestUid, out quest );

			// The quest uid doubles as the scalar name that holds its state.
			Response.Messages.Delta.SetScalar( Request.QuestUid, Request.QuestState );

			// 5 = claimed
			if (Request.QuestState == 5)
			{
				// Give the player the quest rewards listed in the quest metadata.
				Response.Messages.Delta.ApplyRewardScalars(quest.Rewards, true);
				
				// Rewards are also listed separately so the UI can show what was granted.
				Response.Messages.Rewards.AddValueKeyPairs(quest.Rewards);

				//give the player the quest chain rewards if this is the last quest
				//note: This check is completely overkill and entirely on the client... this is still in here so normal clients can
				//quickly/easily give notifications on whether they should go for the next quest in the chain or if this is the last one
				//(Also there just arent that many of them)
				if (quest.HasQuestChain && quest.LastInQuestChain)
				{
					// Chain rewards are given only when the claimed quest is last in its chain and
					// the chain item exists.
					QuestChainItem questChain = Service.Get<GameData>().GetItem<QuestChainItem>( quest.QuestChain );
					if ( questChain != null )
					{
						Response.Messages.Delta.ApplyRewardScalars(questChain.Rewards, true);
						
						Response.Messages.Rewards.AddValueKeyPairs(questChain.Rewards);
					}
				}
			}

			return Response;
		}
	}
}
