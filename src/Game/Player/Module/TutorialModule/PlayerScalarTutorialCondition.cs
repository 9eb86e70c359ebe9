/*
 * Tutorial end condition that holds when PlayerData reports the configured scalar expression as
 * true. SetupListener parses the expression only to learn which scalar uid it reads, then
 * re-checks the whole expression whenever that scalar updates.
 */
using Boomlagoon.JSON;
using Princess.Game.Data;
using Princess.Utils;
using Princess.Utils.GUI;

namespace Princess.Game.Player.Module.TutorialModule
{
	// Scalar expression that needs to hold in player data for condition to be satisfied
	public class PlayerScalarTutorialCondition : TutorialCondition
	{
		private string scalarExpression;

		/// <summary>
		/// Scalar-update binding id; 0 means none is registered.
		/// </summary>
		private int listenerScalarUpdate = 0;

		public PlayerScalarTutorialCondition(JSONObject json)
		{
            scalarExpression = (string)json["playerScalar"];
		}
		override public bool IsSatisfied()
        {
            return Service.Get<PlayerData>().Has(scalarExpression);
		}

		public override void SetupListener(System.Action onSatisfied)
		{
            string uid;
            int value;
            GameData.ScalarOperation operation;
            // Only uid is needed here, to pick the scalar to watch; Has evaluates the full
            // expression itself.
            GameData.ParseReward(scalarExpression, out value, out uid, out operation);
            listenerScalarUpdate = Service.Get<PlayerData>().RegisterScalarUpdate(uid, (newValue, oldValue, updateUid, bindId) => { if (IsSatisfied()) onSatisfied(); });
		}

		public override void RemoveListener()
		{
			if(listenerScalarUpdate != 0)
			{
				Service.Get<PlayerData>().UnregisterScalarUpdate(listenerScalarUpdate);
				listenerScalarUpdate = 0;
			}
		}

		public override void DrawGUI()
		{
            DebugGUI.ToggleField("  playerScalar", IsSatisfied());

            DebugGUI.Field("    expression", scalarExpression);
		}

	}
}
