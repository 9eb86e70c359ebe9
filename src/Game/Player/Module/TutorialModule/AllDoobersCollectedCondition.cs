/*
 * Tutorial end condition that holds while the screen manager has no DooberScreen open.
 * SetupListener re-checks it on every screen-removed event and calls the callback only when the
 * check passes; RemoveListener unregisters that handler.
 */
using Boomlagoon.JSON;
using Princess.Game.Events;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.GUI;
using UnityEngine;

namespace Princess.Game.Player.Module.TutorialModule
{
    // Condition: satisfied when no doober screen is open
    // Usage:
	// "endCondition":
	//	{
	//		"allDoobersCollected": true
	//	},
	public class AllDoobersCollectedCondition : TutorialCondition
	{
		/// <summary>
		/// Id of the SCREEN_REMOVED handler; 0 means none is registered, so a second RemoveListener
		/// call does nothing.
		/// </summary>
		private int listenerScreenRemoved = 0;

		public AllDoobersCollectedCondition(JSONObject json)
		{
			bool booleanCheckJustToAvoidCompileError = (bool)json["allDoobersCollected"];
		}
		override public bool IsSatisfied()
		{
			DooberScreen screen = Service.Get<ScreenManager>().GetScreen<DooberScreen>();
            
            if(screen == null)
            {
                return true;
            }

            return false;
		}

		public override void SetupListener(System.Action onSatisfied)
		{
			// Each removal while the condition holds calls the callback again, so it can run more
			// than once.
			listenerScreenRemoved = Service.Get<GameEvents>().AddEventHandler(GameEventType.SCREEN_REMOVED, (args) => { if (IsSatisfied()) onSatisfied(); });
		}

		public override void RemoveListener()
		{
			if(listenerScreenRemoved != 0)
			{
				Service.Get<GameEvents>().RemoveEventHandler(GameEventType.SCREEN_REMOVED, listenerScreenRemoved);
				listenerScreenRemoved = 0;
			}
		}

		public override void DrawGUI()
		{
			DebugGUI.ToggleField("  allDoobersCollected", IsSatisfied());
        }

    }
}
