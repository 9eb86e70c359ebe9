/*
 * Tutorial end condition that holds when the player's scalar for a quest uid equals the configured
 * QuestState. It watches updates to that one scalar and calls the callback on any update that
 * leaves the state matching.
 */
using Boomlagoon.JSON;
using Princess.Game.Data.Items;
using Princess.Utils;
using Princess.Utils.GUI;

namespace Princess.Game.Player.Module.TutorialModule
{
    public class QuestTutorialCondition : TutorialCondition
    {
        private string questUid;
        private QuestItem.QuestState questState;

        private int listenerScalarUpdate = 0;

        public QuestTutorialCondition(JSONObject json)
        {
            questUid = (string)json["quest"];

            // The "inState" name is parsed into a QuestState; the comparison below uses its
            // integer value.
            questState = json.GetEnum<QuestItem.QuestState>("inState");
        }
        override public bool IsSatisfied()
        {
            int state = Service.Get<PlayerData>().GetScalar(questUid, null);

            // Exact match only: a quest that has moved past the target state no longer satisfies
            // it.
            return (state == (int)questState);
        }

		public override void SetupListener(System.Action onSatisfied)
		{
            listenerScalarUpdate = Service.Get<PlayerData>().RegisterScalarUpdate(questUid, (newValue, oldValue, updateUid, bindId) => { if (IsSatisfied()) onSatisfied(); });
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
			DebugGUI.ToggleField("  quest", IsSatisfied());
			DebugGUI.Field("    questUid", questUid);
			DebugGUI.Field("    inState", string.Format("{0} (now: {1})", questState.ToString(), ((QuestItem.QuestState)Service.Get<PlayerData>().GetScalar(questUid, null)).ToString()));
		}

	}
}
