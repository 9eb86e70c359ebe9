/*
 * Shows a blocking update prompt from a prefab loaded as a resource. The constructor resolves the
 * title and message strings through StringData, and OnScreenLoaded writes them into the prefab's
 * labels once its elements exist. The debug label gets the caller's text only in a dev
 * environment; otherwise it is blanked. The update button opens a store address, preferring a
 * ConstantItem from GameData over the hard-coded fallback.
 */
using Princess.Utils;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Config;

namespace Princess.Game.UX.Screens
{
	public class ForceUpdateScreen : ScreenBase
	{		
		// CONTROLS ==============================================================================================
		
		private const string PREFAB_PATH = "UI/Prefab/ForceUpgrade/ui_force_upgrade";
		private const string LABEL_TITLE = "upgrade_title_text";
		private const string LABEL_MSG = "upgrade_desc_text";
		private const string LABEL_DEBUG = "tech_text";
		private const string UPDATE_BUTTON = "update_button";
		
		private string title;
		private string msg;
		private string debug;
		// ---------------------------------------------------------------------------------------------------
		public ForceUpdateScreen(string popupMsgUid, string debugText = "")
						: base(PREFAB_PATH, true)
		{
			title = Service.Get<StringData>().GetString("su_str_new_content");
			// popupMsgUid is a lookup key for StringData, not the text that is displayed.
			msg = Service.Get<StringData>().GetString(popupMsgUid);
			debug = debugText;

			// Any activity indicator is hidden as soon as the screen is constructed, before its
			// prefab has loaded.
			ActivityIndicator.HideIndicator();
		}
		// ---------------------------------------------------------------------------------------------------
		// Should be on top of everything
		protected override DepthLayer Layer 
		{ 
			get 
			{ 
				return DepthLayer.ERROR; 
			} 
		}
		// ---------------------------------------------------------------------------------------------------
		public override string ScreenTypeName { get { return "ForceUpdateScreen"; } }

		// LOAD AS RESOURCE ======================================================================================
		
		//this is not a normal screen and needs to be loaded quickly and as a resource
		// ---------------------------------------------------------------------------------------------------
		protected override bool LoadAsResource { get { return true; } }
		// ---------------------------------------------------------------------------------------------------		
		protected override void OnScreenLoaded()
		{
			base.OnScreenLoaded();
			
			UnityEngine.UI.Text titleText;
			// Each element is optional: if the prefab has no child with that name, TryGetElement
			// fails and only that step is skipped.
			if (TryGetElement<UnityEngine.UI.Text>(LABEL_TITLE, out titleText))
			{
				SetText(titleText, title);
			}						
			UnityEngine.UI.Text Message;
			if (TryGetElement<UnityEngine.UI.Text>(LABEL_MSG, out Message))
			{
				SetText(Message, msg);
			}						
			UnityEngine.UI.Text DebugMessage;
			if (TryGetElement<UnityEngine.UI.Text>(LABEL_DEBUG, out DebugMessage))
			{
				// A missing GameConfig service counts as non-dev, so a debugText of "abc" with no
				// config still leaves the label empty.
				if (Service.Get<GameConfig>() == null 
					|| !GameConfig.IsDevEnvironment)
				{
					SetText(DebugMessage, string.Empty);
				}
				else
				{
					SetText(DebugMessage, debug);
				}
			}			
			UnityEngine.UI.Button dontDoItButton;
			if (TryGetElement<UnityEngine.UI.Button>(UPDATE_BUTTON, out dontDoItButton))
			{
				dontDoItButton.onClick.AddListener(OnUpdateButton);
				// The button is activated only after its click handler is attached.
				dontDoItButton.gameObject.SetActive(true);
			}

		}
		
		// BUTTON EVENTS =========================================================================================
		
		// ---------------------------------------------------------------------------------------------------		
		// I want to update // open in Play Store
		// ---------------------------------------------------------------------------------------------------		
		private void OnUpdateButton()
		{
			var url = string.Empty;
			var urlType = string.Empty;

			// This address is used only when GameData is absent or has no item named by urlType.
			url = "https://play.google.com/store/apps/details?id=com.cytera.fairytales_goo";
			urlType = "GOOGLE_PLAY_STORE_URL";

			var gameData = Service.Get<GameData>();
			// urlType is always non-empty at this point, so in practice the check depends only on
			// gameData.
			if (gameData != null && urlType != string.Empty)
			{
				ConstantItem item;
				if (gameData.TryGetItem<ConstantItem>(urlType, out item))
				{
					// The configured value replaces the fallback only when the lookup succeeds.
					url = item.Value;
				}
			}			
			UnityEngine.Application.OpenURL(url);
		}
		
		// ---------------------------------------------------------------------------------------------------		
		// Message text setter
		// ---------------------------------------------------------------------------------------------------
		private void SetText(UnityEngine.UI.Text label, string str)
		{
			// A null label is ignored rather than written to.
			if (label != null)
			{						
				label.text = str;
			}
		}
		
		// ---------------------------------------------------------------------------------------------------
		private void ExitAppScreenWasCancelledCallback()
		{
			// Sets Visible back to true so the screen is shown again.
			Visible = true;
		}
	}
}
