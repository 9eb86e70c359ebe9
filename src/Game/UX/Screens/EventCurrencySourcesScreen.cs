/*
 * Window listing where the active event currency can be earned. Load hides the HUD and registers a
 * modal-result handler that replays the HUD's show animation when the screen closes. That handler
 * skips the replay if the marketplace is visible or PrepareHudForShowMe has cleared the flag.
 * OnScreenLoaded reads title, icon and uid from WorldEventModule.GlobalActiveEventCurrency and
 * fills a ResourceGeneratorGrid with them. Create is the entry point: it returns without opening
 * anything when no event currency is active or when a screen of this type already exists.
 */
using UnityEngine;
using UnityEngine.UI;

using Princess.Game.Data;
using Princess.Game.Midnight;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Social;
using Princess.Game.Social.Requests;
using Princess.Game.UX.Screens;
using Princess.Game.UX.Social;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.UX.Screens
{
	public class EventCurrencySourcesScreen : ClosableScreen
	{
		private const string PREFAB_PATH = "UI/Prefab/Event/ui_event_currency_sources";
		private const string TITLE_TEXT = "event_resource_title_text";
		private const string ICON = "event_resource_icon";

		private string currencyUid;
		private ResourceGeneratorGrid resourceGeneratorGrid;
		
		public EventCurrencySourcesScreen(string currencyUid) : base(PREFAB_PATH, true)
		{
			this.currencyUid = currencyUid;
		}

		protected override DepthLayer Layer
		{
			get { return DepthLayer.WINDOW; }
		}
		
		public override string ScreenTypeName { get { return "EventCurrencySourcesScreen"; } }
		
		override public ScreenQueueOrder ScreenQueueOrder { get { return ScreenQueueOrder.NOT_ENOUGH_SCREEN; } }
			
		public override void Load()
		{
			var hud = Service.Get<ScreenManager>().GetScreen<HUD>();
    		if (hud != null)
    		{
    			hud.PlayHideAnimation();
    		}
			
			// Captures the HUD found at load time; if it was null then, the HUD is not shown again
			// on close.
			OnModalResult += delegate(object result, object cookie) {
				var screenManager = Service.Get<ScreenManager>();
				if(screenManager != null)
				{
					var marketplace = screenManager.GetScreen<MarketplaceScreen>();
					if(marketplace != null && marketplace.Visible == true)
					{
						return;
					}
				}
                if (hud != null)
                {
                    if (this.shouldShowHudOnClose)
                    {
                        hud.PlayShowAnimation();
                    }
                }
			};
			
			base.Load();
		}

		override protected void OnScreenLoaded()
		{
			base.OnScreenLoaded();

			Visible = true;

			// The screen still becomes visible but stays unfilled if the event currency has gone
			// since Create checked it.
			if(global::Princess.Game.Player.Module.WorldEventModule.GlobalActiveEventCurrency == null)
			{
				return;
			}

			global::UnityEngine.UI.Text titleText;
			if (TryGetElement(TITLE_TEXT, out titleText))
				titleText.text = global::Princess.Game.Player.Module.WorldEventModule.GlobalActiveEventCurrency.Title;
				
			global::UnityEngine.UI.Image iconImage;
			if (TryGetElement(ICON, out iconImage))
				LoadIcon(iconImage, "UI/Textures/Icons/" + global::Princess.Game.Player.Module.WorldEventModule.GlobalActiveEventCurrency.Icon);
			
			// Grid elements are looked up with the "event_resource_" prefix, and the selection
			// callback ignores its arguments.
			resourceGeneratorGrid = new ResourceGeneratorGrid("event_resource_", this, delegate(string newResourceUid, string oldResourceUid, string callType) {
			});
			resourceGeneratorGrid.Enable(global::Princess.Game.Player.Module.WorldEventModule.GlobalActiveEventCurrency.Uid, null);
			resourceGeneratorGrid.UpdateButtons(true);
		}

		public override void Close(object modalResult)
		{
			// Re-enables the GAME depth layer before the base close runs.
			Service.Get<ScreenManager>().SetLayerActive(DepthLayer.GAME, true);
			
			updateTutorial = false;
			base.Close(modalResult);
		}
        
        /// <summary>
        /// Call before closing when the HUD must stay hidden, such as when a follow-up screen takes
        /// over.
        /// </summary>
        public void PrepareHudForShowMe()
        {
            shouldShowHudOnClose = false;
        }
		
		public static void Create()
		{
			if(global::Princess.Game.Player.Module.WorldEventModule.GlobalActiveEventCurrency == null)
			{
				Log.Warning("No active event currency was found");
				return;
			}
			var screen = Service.Get<ScreenManager>().GetScreen<EventCurrencySourcesScreen>();
			if(screen == null)
			{
				screen = new EventCurrencySourcesScreen(global::Princess.Game.Player.Module.WorldEventModule.GlobalActiveEventCurrency.Uid);
				screen.Load();
			}
		}
	}
}
