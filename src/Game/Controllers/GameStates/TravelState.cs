/*
 * Game state shown during travel. On enter it registers a loading-update handler and makes the
 * loading screen visible; each event then forwards its progress value to that screen. On exit it
 * closes the screen and removes the handler by the id saved on enter, so OnEnter must run before
 * OnExit for that removal to find the listener.
 */
using Princess.Game.Events;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Event;
using Princess.Utils.State;

namespace Princess.Game.Controllers.GameStates
{
    public class TravelState : IState
    {
        private LoadingScreen loadingScreen;
        /// <summary>
        /// Id returned by AddEventHandler, needed later to remove the same handler.
        /// </summary>
        private int loadingUpdateListenerId;

        public TravelState() { }

        public void OnEnter()
        {
            GameEvents gameEvents = Service.Get<GameEvents>();
            loadingUpdateListenerId = gameEvents.AddEventHandler(GameEventType.LOADING_UPDATE,
                HandleLoadingUpdateEvent);
            loadingScreen = Service.Get<ScreenManager>().GetOrCreateScreen<LoadingScreen>();
            loadingScreen.Visible = true;
        }

        public void OnExit(IState nextState)
        {
            if (loadingScreen != null)
            {
                loadingScreen.Close();
            }

            GameEvents gameEvents = Service.Get<GameEvents>();
            gameEvents.RemoveEventHandler(GameEventType.LOADING_UPDATE, loadingUpdateListenerId);
        }

        private void HandleLoadingUpdateEvent(object[] eventData)
        {
            if (loadingScreen == null) return;

            string debugText = string.Empty;
            // The optional second element is shown as debug text only in debug builds; release
            // builds always pass an empty string.
            if (eventData.Length > 1 && UnityEngine.Debug.isDebugBuild)
            {
                debugText = (string) eventData[1];
            }

            // The first element is unboxed with a direct float cast, so the sender must box a
            // float; a boxed double or int would throw InvalidCastException.
            loadingScreen.Progress((float) eventData[0], debugText);
        }
    }
}
