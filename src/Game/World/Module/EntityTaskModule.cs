using System;
using System.Collections.Generic;
using UnityEngine;
using Princess.Game.Data.Items;
using Princess.Utils;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.Data;
using Princess.Game.Player.Module;
using Princess.Utils.GUI;
using Princess.Game.Player;
using Princess.Game.Events;
using Princess.Game.Cameras;
using Princess.Game.Cameras.Modifier;

namespace Princess.Game.World.Module
{
	/// <summary>
	/// Module for character entities that lists the tasks linked to the character and opens the
	/// outfit and task screen when the character is tapped.
	/// </summary>
	public class EntityTaskModule : Module<Entity>, IDebugGUI
	{
		#region Debug

		string IDebugGUI.DisplayName { get { return "Entity Task Module"; } }

		void IDebugGUI.DrawGUI()
		{
		}

		#endregion
		#region Task List
		public int Count { get { return taskUids.Count; } }
		
		private List<string> taskUids;


		public string startTaskUid;

		string characterUid;
		string characterName;

		public override void Attach()
		{
            // Assumes the owner's item is a CharacterItem; any other item type makes the cast
            // return null and the next line throw.
            CharacterItem characterItem = Owner.Item as CharacterItem;
			taskUids = new List<string>();

			// cache character properties for screen so we don't have to deal with server issues.
            characterUid = characterItem.Uid;
            characterName = characterItem.Name;

			FindCharacterTasks(characterItem.Uid);

            Owner.UserClickedEvent += OnOwnerClicked;


            openedTaskFromHUD = false;
            ScrollToTask = string.Empty;
            ScrollToOutfit = string.Empty;
		}

		public override void Detach()
		{     
			Owner.UserClickedEvent -= OnOwnerClicked;
		}

        public Entity DestinationEntity;
        bool openedTaskFromHUD = false;

        public void OpenTaskFromHUD()
        {
            openedTaskFromHUD = true;
            OnOwnerClicked(Owner.Position);
        }

        private void OnOwnerClicked(Vector3 hitPoint)
        {
            // check character state first
            EntityCharacterModule character = Owner.GetModule<EntityCharacterModule>();
            LocationCamera camera = Service.Get<LocationCamera>();
            // A busy character does not open the screen. The exterior zoom check below still runs
            // whether or not the screen opened.
            if (character != null && !character.IsBusy)
            {
                // close if already open and let delay outs close
                CloseTaskIfRunningDelayOutAnims();

                // open up the character task screen.
                ShowTaskScreen();
                // The screen shows regardless of a task or not
                // Put her into a busy state to stop any interations with the character and ensures that the camera goes back to main ship regardless
                character.SetActionState(CharacterActionState.Busy);
            }

            if (Owner.ActiveTasks.Count > 0 && Owner.CharacterActiveTask.State == TaskItem.TaskState.Complete)
            {
                Owner.CharacterActiveTask.Item.StartExteriorMomentZoom(Owner);
            }
        }

        void CloseTaskIfRunningDelayOutAnims()
        {
            if (ActiveTaskInstance == null || ActiveTaskInstance.State == TaskItem.TaskState.Close)
            {
                return;
            }

            if (!ActiveTaskInstance.HasDelayOutStarted)
            {
                return;
            }

            ActiveTaskInstance.SkipDelayOutAnimsAndClose();
        }

        // present the screen that governs outfit changing and task staring
        public void ShowTaskScreen()
        {
            // opens upon tapping character
            EntityCharacterModule charModule = Owner.GetModule<EntityCharacterModule>();
            // Pending scroll targets apply to this one screen only; each is cleared once it has
            // been handed over.
            CharacterTaskScreen screen = new CharacterTaskScreen(taskUids, characterUid, characterName, charModule.ItemInstance, charModule.ActiveOutfit, Owner.EntityCenterWorld);
            if (!string.IsNullOrEmpty(ScrollToTask))
            {
                screen.ScrollToTaskTarget = ScrollToTask;
                ScrollToTask = string.Empty;
            }
            if (!string.IsNullOrEmpty(ScrollToOutfit))
            {
                screen.ScrollToOutfitTarget = ScrollToOutfit;
                ScrollToOutfit = string.Empty;
            }

            screen.OnModalResult += (result, cookie) => 
            {
                // The HUD flag is cleared after every result, so only the screen opened from the
                // HUD fires the closed event.
                if (openedTaskFromHUD)
                {
                    if (cookie == null)
                    {
                        Service.Get<GameEvents>().FireEvent(GameEventType.TASK_UI_CLOSED);
                    }

                    openedTaskFromHUD = false;
                }

                // A null cookie means the screen was dismissed with no choice made.
                if (cookie == null)
				{
					Wander();
					return;
				}

                // the character screen can change outfits and start a task now. it sends back a list of uids
                List<string> attributeUids = cookie as List<string>;
				
                // load outfit
                charModule.ChangeOutfit(attributeUids[0]);
				// start task
				// tell character to wander if she doesn't have a destination
				if (attributeUids.Count > 1)
				{
					StartTask(attributeUids[1]);
				}
				else
				{
					Wander();
				}
			};
            screen.Load();
		}

        public TaskItem.Instance ActiveTaskInstance;

        public string ScrollToTask;
        public string ScrollToOutfit;

		// task management - called when user starts a task on the screen.
		public void StartTask(string taskId)
		{
			TaskModule taskModule = Service.Get<GamePlayer>().GetModule<TaskModule>();
			// Returns to wandering if the task module is missing or refuses to start the task, so
			// the character does not stay Busy.
			if (taskModule == null || !taskModule.StartTask(taskId))
			{
				// something went wrong, start wander.
				Wander();
				return;
			}

			// task starting analytics event.
			Service.Get<GameEvents>().FireEvent(GameEventType.TASK_STARTED, characterUid);

            if (Owner.IsCharacter && Owner.CharacterActiveTask != null)
            {
                Owner.CharacterActiveTask.UpdateAllCharacterIndicators();

                 // Show speed up screen after the task is started
                if (Owner.CharacterActiveTask.Item.ShouldAutoShowSpeedUp())
                {
                    Owner.CharacterActiveTask.Item.StartExteriorMomentZoom(Owner, 0f);

                    ScreenManager manager = Service.Get<ScreenManager>();
                    manager.ShowSpeedUpScreen(Owner);                
                }
            }


			TrackOwner();
            Owner.UpdateVisibilityInfo();
		}

        void TrackOwner()
        {
            Owner.CameraTrackThisEntity();
        }

        public void StopTask(TaskItem taskItem)
        {           
            ActiveTaskInstance = null;

            Owner.UpdateVisibilityInfo();
        }
		
		void Wander()
		{
			EntityCharacterModule charModule = Owner.GetModule<EntityCharacterModule>();
			if (charModule != null)
			{
				charModule.SetActionState(CharacterActionState.Wander);
			}
		}

		public void FindCharacterTasks(string charUid)
		{
			var allTasks = Service.Get<GameData>().GetItemsByType<TaskItem>();

			foreach (TaskItem taskItem in allTasks)
			{
				foreach (string characterUid in taskItem.Characters)
				{
					// Uses a substring match, so a character uid contained in a longer uid also
					// counts as a match. A task that lists matching uids more than once is added
					// more than once.
					if (characterUid.Contains(charUid))
					{
						taskUids.Add(taskItem.Uid);
					}
				}
			}
		}
		#endregion
	}
}
