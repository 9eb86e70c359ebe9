/*
 * Keeps the player's running tasks in a dictionary keyed by task uid and saves them as one JSON
 * array under "tasks". StartTask is the single way a task gets in: it checks game data, lock state
 * and duplicates before it creates an instance. On load, RestartTask sends each saved entry back
 * through StartTask, so a restored task takes its saved state instead of a fresh start. RemoveTask
 * drops an entry, and the debug view lists each uid with its state as a number.
 */
namespace Princess.Game.Player.Module
{
    using System.Collections.Generic;
    using Boomlagoon.JSON;
    using Utils;
    using Princess.Utils.Diagnostics;
    using Princess.Utils.GUI;
    using Princess.Game.Data;
    using Princess.Game.Data.Items;
    using Princess.Game.Events;

    //Use this module when you want the player to have multiple tasks running.
    //The tasks will be stored and their running state will be saved and loaded between sessions.
    public class TaskModule : Module<GamePlayer>, IDebugGUI, IPersistable
    {
        /// <summary>
        /// The key is the task uid, so at most one instance per task can run; ActiveTasks returns
        /// this same dictionary, not a separate one.
        /// </summary>
        private Dictionary<string, TaskItem.Instance> tasks = new Dictionary<string, TaskItem.Instance>();

        void IPersistable.Save(JSONObject json)
        {
            var jsonArray = new JSONArray();
            // Each instance writes itself into its own JSON object, and the array follows the
            // dictionary's enumeration order.
            foreach (var kvp in tasks)
            {
                var jsonString = new JSONObject();
                ((IPersistable)kvp.Value).Save(jsonString);
                jsonArray.Add(jsonString);
            }
            json[PersistenceName] = jsonArray;
        }

        /// <summary>
        /// Restarts every task saved under "tasks" through RestartTask, so unknown, locked or
        /// duplicate uids are skipped.
        /// </summary>
        void IPersistable.Load(JSONObject json)
        {
            var jsonArray = (JSONArray)json[PersistenceName];
            // A missing array stops the loop before it starts, so a save with no tasks loads as
            // empty.
            for (int i = 0; jsonArray != null && i < jsonArray.Length; i++)
            {
                RestartTask((JSONObject)jsonArray[i]);
            }
        }

        void IPersistable.Init()
        {
        }

        string IDebugGUI.DisplayName
        {
            get { return "Moments"; }
        }

        void IDebugGUI.DrawGUI()
        {
            if (ActiveTasks == null)
            {
                DebugGUI.Field("Active Tasks Null", string.Empty);
            }
            if (ActiveTasks.Count == 0)
            {
                DebugGUI.Field("Active Tasks Empty", string.Empty);
            }
            foreach (var kvp in ActiveTasks)
            {
                DebugGUI.Field(kvp.Value.Item.Uid, (int)kvp.Value.State);
            }
        }

        public override string PersistenceName
        {
            get { return "tasks"; }
        }

        public Dictionary<string, TaskItem.Instance> ActiveTasks
        {
            get { return tasks;}
        }

        public bool StartTask(string uid, JSONObject serverRestartJson = null)
        {
            TaskItem taskItem;
            if (!Service.Get<GameData>().TryGetItem(uid, out taskItem) || taskItem == null)
            {
                Log.Error("TaskModule Unable to find task uid: {0}", uid);
                return false;
            }

            if (!taskItem.IsUnlocked)
            {
                return false;
            }

            if (tasks.ContainsKey(uid))
            {
                Log.Warning("Attempting to start a duplicate task {0}", uid);
                return false;
            }

            // The instance goes into tasks before it is loaded or started, so it is already listed
            // while Load or Start runs.
            TaskItem.Instance newTaskInstance = new TaskItem.Instance(taskItem);
            tasks.Add(uid, newTaskInstance);
            
            if(serverRestartJson != null)
            {
                ((IPersistable)newTaskInstance).Load(serverRestartJson);
            }
            else
            {
                newTaskInstance.Start(TaskItem.TaskState.Begin);
            }

            return true;
        }

        public bool RestartTask(JSONObject json)
        {
            // The whole saved entry is passed on as serverRestartJson, so the instance loads its
            // saved state rather than starting at Begin.
            var taskUid = (string)json["key"];
            return StartTask(taskUid, json);
        }

        public void RemoveTask(string uid)
        {
            tasks.Remove(uid);
        }

        public int Count { get { return tasks.Count; } }  
    }
}
