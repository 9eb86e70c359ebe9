/*
 * On every entry, including returns from travel or in-game loading, makes sure the HUD and a
 * hidden input shroud screen exist, creating and loading each only if ScreenManager lacks it, then
 * enables saving and fires GAME_START.
 */
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.State;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UX;

namespace Princess.Game.Controllers.GameStates
{
    public class HomeState : IState
    {
        public HomeState()
        {
        }

        public void OnEnter()
        {
            HUD hudScreen = Service.Get<ScreenManager>().GetScreen<HUD>();
            if (hudScreen == null)
            {
                hudScreen = new HUD();
                hudScreen.Load();
            }

            InputShroudScreen inputShroudScreen = Service.Get<ScreenManager>().GetScreen<InputShroudScreen>();
            if (inputShroudScreen == null)
            {
                inputShroudScreen = new InputShroudScreen();
                inputShroudScreen.Load();
                inputShroudScreen.Visible = false;
            }

            Service.Get<SaveDataManager>().SavingEnabled = true;

            Service.Get<GameEvents>().FireEvent(GameEventType.GAME_START);
        }

        public void OnExit(IState nextState)
        {
        }
    }

}
