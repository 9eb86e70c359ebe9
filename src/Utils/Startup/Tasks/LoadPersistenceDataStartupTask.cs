/*
 * Loads the GamePlayer's instance persistence data, then completes synchronously as one startup
 * step.
 */
using Princess.Game.Player;

namespace Princess.Utils.Startup.Tasks
{
    public class LoadPersistenceDataStartupTask : StartupTask
    {
        #region Public methods
        public override void Start()
        {
            Service.Get<GamePlayer>().LoadInstancePersistence();
            Complete();
        }
        #endregion
    }
}
