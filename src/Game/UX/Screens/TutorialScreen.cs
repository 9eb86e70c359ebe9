/*
 * Shows a closable tutorial window whose prefab name is appended to the tutorial folder, queued as
 * a tutorial screen. Its optional continue button plays a click sound and closes the window.
 */
using Princess.Utils;


using UnityEngine;
using UnityEngine.UI;

using LogLevel = Princess.Utils.Diagnostics.LogLevel;

namespace Princess.Game.UX.Screens
{
	public class TutorialScreen : ClosableScreen
	{
		/// <summary>
		/// For example, a screenPrefab of "intro" loads "UI/Prefab/tutorial/intro".
		/// </summary>
		private const string PREFAB_PATH = "UI/Prefab/tutorial/";		// Screen Prefab will be appended

		// UI Elements
		private const string CONTINUE_BUTTON = "continue_button";
		
		public TutorialScreen(string screenPrefab) : base(PREFAB_PATH + screenPrefab, true)
		{		
		}
		
		protected override DepthLayer Layer
		{
			get { return DepthLayer.WINDOW; }
		}
		
		public override string ScreenTypeName
		{
			get 
			{
				return "TutorialScreen";
			}
		}		
		
		public override ScreenQueueOrder ScreenQueueOrder
		{
			get { return ScreenQueueOrder.TUTORIAL_SCREEN; }
		}
		
		protected override void OnScreenLoaded()
		{	
			Button continueButton = GetElement<Button>(CONTINUE_BUTTON);
			// The continue button is optional; if it is missing, no listener is attached.
			if(continueButton != null)
			{
				continueButton.onClick.AddListener(OnContinueButtonClick);
			}
			base.OnScreenLoaded();
		}

		private void OnContinueButtonClick()
		{
			Service.Get<AudioManager>().PlaySound("UI/Button", "#11 Button Click - OnContinueButtonClick");
			Close(null);
		}
	}
}
