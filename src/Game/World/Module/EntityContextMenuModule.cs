/*
 * Tracks the context menu screen shown for an entity and keeps GamePlayer.ContextMenuTarget on
 * that entity while the menu is open. ShowContextMenu stores the screen and subscribes to its
 * modal result, so the stored menu and the target are cleared when the screen reports a result.
 * CloseContextMenu closes the screen from code with a given result, and Detach does this with
 * null.
 */
using Princess.Game.Asset;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Server;
using Princess.Game.Server.Commands;
using Princess.Game.UX.Screens;
using Princess.Game.World.EntityStates;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using Princess.Game.Server.Veltanor;
using Princess.Game.World.Items;

namespace Princess.Game.World.Module
{
    //------------------------------------------------------------------------------
    // EntityContextMenuModule
    //------------------------------------------------------------------------------
    public class EntityContextMenuModule : Module<Entity>
    {

        /// <summary>
        /// Null while no menu is shown; EntityChunkModule.ShowUnlockScreen checks this before
        /// opening its own menu.
        /// </summary>
        public ScreenBase ContextMenu {
            get;
            private set;
        }

        //------------------------------------------------------------------------------
        public EntityContextMenuModule() {
            
        }

        //------------------------------------------------------------------------------
        public override void Detach() {
            this.CloseContextMenu(null);
        }

        //------------------------------------------------------------------------------
        public void ShowContextMenu(ScreenBase screen) {
            // Any screen stored earlier is replaced without being closed.
            Service.Get<GamePlayer>().ContextMenuTarget = this.Owner;

            this.ContextMenu = screen;
            this.ContextMenu.OnModalResult += (result, cookie) =>
            {
                this.Clear();
            };
        }

        //------------------------------------------------------------------------------
        public void CloseContextMenu(object result) {
            // Does nothing when no menu is stored, so Detach can call it at any time.
            if(this.ContextMenu == null) {
                return;
            }
            this.ContextMenu.Close(result);
            this.ContextMenu = null;

            GamePlayer player = Service.Get<GamePlayer>();
            player.ContextMenuTarget = null;
        }

        //------------------------------------------------------------------------------
        void Clear() {
            this.ContextMenu = null;

            GamePlayer player = Service.Get<GamePlayer>();
            player.ContextMenuTarget = null;
        }

    }
}
