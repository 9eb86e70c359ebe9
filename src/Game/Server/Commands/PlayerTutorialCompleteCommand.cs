/*
 * Sends the tutorial-complete action for a player, while SimulateResponse builds the scalar delta
 * locally. It sets tutorial_complete to 0, then walks the TutorialModule's EndMinRewards and
 * EndSetRewards lists, parsing each entry with GameData.ParseReward into an amount and a scalar
 * name. Minimum entries are compared against the current value from PlayerData, while set entries
 * are written as they are.
 */
using Boomlagoon.JSON;
using Princess.Game.Data;
using Princess.Game.Player;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Utils;

namespace Princess.Game.Server.Commands
{
	public class PlayerTutorialCompleteCommand : GameCommand<PlayerTutorialCompleteRequest, PlayerTutorialCompleteResponse>
	{
		public const string						ACTION					= "player.tutorial.complete";

		public PlayerTutorialCompleteCommand(string playerId, OnCompleteCallback callback)
			: base(ACTION, new PlayerTutorialCompleteRequest(), new PlayerTutorialCompleteResponse())
		{
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse()
		{
			Response.Messages.Delta.SetScalar( "tutorial_complete", 0 );

            //raise each scalar that is below its tutorial-end minimum up to that minimum
            PlayerData playerData = Service.Get<PlayerData>();
            // With no TutorialModule, or with both lists null, the delta holds only the
            // tutorial_complete scalar.
            TutorialModule tutorialModule = Service.Get<GamePlayer>().GetModule<TutorialModule>();
            if (tutorialModule != null)
            {
                if (tutorialModule.EndMinRewards != null)
                {
                    for (int i = 0; i < tutorialModule.EndMinRewards.Count; ++i)
                    {
                        int min;
                        string scalar;
                        GameData.ScalarOperation operation;
                        GameData.ParseReward(tutorialModule.EndMinRewards[i], out min, out scalar, out operation);
                        // For example a minimum of 3 with a current value of 1 puts 3 in the
                        // delta; a current value of 5 adds nothing.
                        int currentValue = playerData.GetScalar(scalar, null);
                        if (currentValue < min)
                        {
                            Response.Messages.Delta.SetScalar(scalar, min);
                        }
                    }
                }

                if (tutorialModule.EndSetRewards != null)
                {
                    for (int i = 0; i < tutorialModule.EndSetRewards.Count; ++i)
                    {
                        int setTo;
                        string scalar;
                        GameData.ScalarOperation operation;
                        // Set entries ignore the player's current value: an entry parsed to 10
                        // writes 10 even if the player already has more.
                        GameData.ParseReward(tutorialModule.EndSetRewards[i], out setTo, out scalar, out operation);
                        Response.Messages.Delta.SetScalar( scalar, setTo );
                    }
                }
            }

			return Response;
		}
	}

}
