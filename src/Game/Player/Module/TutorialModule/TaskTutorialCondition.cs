/*
 * Tutorial end condition that compares a task's scalar state with the configured TaskState and
 * re-checks on each update of that scalar. Besides an exact match, it also accepts certain other
 * states for some targets, as set out in IsSatisfied.
 */
using Boomlagoon.JSON;
using Princess.Game.Data.Items;
using Princess.Game.Server.Veltanor;
using Princess.Utils;
using Princess.Utils.GUI;

namespace Princess.Game.Player.Module.TutorialModule
{
    public class TaskTutorialCondition : TutorialCondition
    {
        private string taskUid;
        private TaskItem.TaskState taskState;

        private int listenerScalarUpdate = 0;

        public TaskTutorialCondition(JSONObject json)
        {
            taskUid = (string)json["task"];

            taskState = json.GetEnum<TaskItem.TaskState>("inState");
        }
        override public bool IsSatisfied()
        {
            int state = Service.Get<PlayerData>().GetScalar(taskUid, null);

            // Example: target Running with stored state Churning returns true here, while target
            // Churning with stored Running falls through to the exact match and fails.
            if (taskState == TaskItem.TaskState.Running && state == (int)TaskItem.TaskState.Churning)
            {
                return true;
            }
            // A DelayOut target also accepts Offering or Awarding, so the check passes in any of
            // these three states.
            if (taskState == TaskItem.TaskState.DelayOut)
            {
                if (state == (int)TaskItem.TaskState.Offering || state == (int)TaskItem.TaskState.Awarding)
                {
                    return true;
                }
            }
            // Ready counts for a Close target only when the server API service is a
            // ServerAPISimulation; with any other server API, Close needs an exact match.
            if (Service.Get<IServerAPI>() is ServerAPISimulation && taskState == TaskItem.TaskState.Close && state == (int)TaskItem.TaskState.Ready)
            {
                return true;
            }

            return (state == (int)taskState);
        }

		public override void SetupListener(System.Action onSatisfied)
		{
            listenerScalarUpdate = Service.Get<PlayerData>().RegisterScalarUpdate(taskUid, (newValue, oldValue, updateUid, bindId) => { if (IsSatisfied()) onSatisfied(); });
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
			DebugGUI.ToggleField("  task", IsSatisfied());
			DebugGUI.Field("    taskUid", taskUid);
			DebugGUI.Field("    inState", string.Format("{0} (now: {1})", taskState.ToString(), ((TaskItem.TaskState)Service.Get<PlayerData>().GetScalar(taskUid, null)).ToString()));
		}

	}
}
