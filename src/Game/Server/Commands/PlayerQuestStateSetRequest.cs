/*
 * Serializes playerId, questUid only when non-null, and questState as a double, so state 5 goes
 * out as the number 5.0.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class PlayerQuestStateSetRequest : PlayerIdRequest
	{
		public PlayerQuestStateSetRequest() {}

		public string QuestUid { get; set; }
		public int QuestState { get; set; }

		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["playerId"] = PlayerId;

			if (QuestUid != null)
			{
				json["questUid"] = QuestUid;
			}

			json["questState"] = (double)QuestState;

			return json;
		}
	}
}
