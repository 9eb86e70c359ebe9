/*
 * Confirmation dialog on the LOADING layer that stays closable during the tutorial; the OK button
 * closes it with modal result true. ErrorScreen opens it through ShowConfirmation, passing the
 * help callback and a cancel callback.
 */
using UnityEngine;
using UnityEngine.UI;

using Princess.Utils;

namespace Princess.Game.UX.Screens
{
	public class ExitAppScreen : ClosableScreen
	{
        private const string PREFAB_PATH = "UI/Prefab/Settings/ui_exit_app";
        private const string OK_BUTTON = "ok_button";
		
		public ExitAppScreen() : base(PREFAB_PATH,false)
		{	
		}
		
		protected override DepthLayer Layer
		{
			get
			{
                return DepthLayer.LOADING;
			}
		}
		
		protected override bool BlockCloseDuringTutorial
		{
			get
			{
				return false;
			}
		}
		
		public override string ScreenTypeName { get { return "ExitAppScreen"; } }

		protected override bool LoadAsResource { get { return true; } }
		
		protected override void OnScreenLoaded()
		{
            // Buttons are wired before base.OnScreenLoaded runs.
            SetupButtons();
			
			WillPlayCloseButtonClick = true;

			base.OnScreenLoaded();
		}
        
        private void SetupButtons()
        {
            var btnOK = GetElement<Button>(OK_BUTTON);
            btnOK.onClick.AddListener(OKButtonPressed);
        }

        private void CancelButtonPressed()
		{

            AudioManager audio = Service.Get<AudioManager>();
            if(audio != null)
			{
                audio.PlaySound("UI/Button");
			}
            
			this.Close(false);
		}
		
		/// <summary>
		/// Plays the click sound when an AudioManager exists, then closes with true to confirm.
		/// </summary>
		private void OKButtonPressed()
		{
            AudioManager audio = Service.Get<AudioManager>();
            if(audio != null)
			{
                audio.PlaySound("UI/Button");
			}

			this.Close(true);
		}

	}
}
