/*
 * Home state for integration tests. It loads the HUD if needed but hides it and fires GAME_START.
 * When a Location service exists, it also schedules the removal of a building and shows the asset
 * viewer.
 */
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.State;

namespace Princess.Game.Controllers.GameStates
{
    /**
     * Home state to be used with integration tests.  Runs slightly faster because
     * we aren't loading in any managers.
     */
    public class IntegrationHomeState : IState
    {
        public IntegrationHomeState()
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
            hudScreen.HideHud();

            Service.Get<GameEvents>().FireEvent(GameEventType.GAME_START);

            // we don't explicitly remove this event because it shutsdown when the test needs to exit
            Location location = Service.Get<Location>();
            // With no Location the method returns here, so neither the timed removal nor
            // AssetViewerScreen.Show runs.
            if (location == null)
            {
                return;
            }

            // After 2.5 seconds, destroys the building in construct state that comes last in
            // enumeration order, since each match overwrites firstBuilding; nothing is destroyed
            // when none match.
            Service.Get<GameEvents>().StartTimedEvent(2.5f, () =>
                {
                    Entity firstBuilding = null;
                    var entitiesEnumerator = location.GetEntities<EntityItem>();
                    foreach (var entityEntry in entitiesEnumerator)
                    {
                        if (entityEntry.Value.IsBuilding && entityEntry.Value.IsConstructState)
                        {
                            firstBuilding = entityEntry.Value;
                        }
                    }
                    if (firstBuilding != null)
                    {
                        firstBuilding.Destroy(false);
                    }
                });

            AssetViewerScreen.Show();
        }

        public void OnExit(IState nextState)
        {
        }
    }

}
