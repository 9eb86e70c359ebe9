using System;
using Princess.Utils;
using Princess.Plugin.IAP;
using Princess.Game.Events;
using Princess.Game.Data;
using Princess.Game.Config;

/** 
 * Plugin that sets up In-App Purchases once the game starts.
 */

namespace Princess.Plugin.IAP
{
	/// <summary>
	/// Creates the IAP controller on the first GAME_START once the plugin is enabled. The handler
	/// removes itself so the controller is built only once.
	/// </summary>
	public class IAPPlugin : IDisposable, IPlugin
	{
        // Disposable pattern
        void IDisposable.Dispose() { this.Stop(); }
        private IAPPluginConfig Config;

        #region Plugin interface

        /**
         * Called by PluginManager when instantiating plugins.  
         * Creates and initializes the IAP controller once the game starts.
         * @param config The plugin configuration.  
         */
        public void Start(PluginConfig config)
        {
            this.Config = config as IAPPluginConfig;

            // A disabled plugin never subscribes, and eventId stays 0 for Stop. A Config that is
            // not IAPPluginConfig throws here.
            if (!this.Config.enabled)
                return;

            this.eventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.GAME_START, (object[] args) =>
                {
                    // Unsubscribed before the controller is created, so a repeated GAME_START
                    // cannot create a second one.
                    Service.Get<GameEvents>().RemoveEventHandler(GameEventType.GAME_START, this.eventId);
                    IAPController iapController = Service.Set<IAPController>(new IAPController());
                    iapController.Init(this.Base64EncodedPublicKey);
                });
        }

        /**
         * Stops the plugin and clears the IAP controller.
         */
        public void Stop()
        {
            Service.Clear<IAPController>();
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.GAME_START, this.eventId);
        }

        #endregion

        private int eventId;

        #region API     

        /** Returns the base 64 encoded public key to validate purchase data from Google.
         * This key must match the key associated with the game's distribution
         */
        public string Base64EncodedPublicKey { get { return Config.base64EncodedPublicKey; } }

        #endregion
    }
}
