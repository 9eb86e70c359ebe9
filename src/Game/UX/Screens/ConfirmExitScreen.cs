/*
 * Exit confirmation dialog on the loading layer, loaded as a resource without closing other
 * screens. The OK button plays the button sound and closes with true. The close buttons close with
 * null, also with the sound, and stay usable during the tutorial.
 */
using UnityEngine;
using UnityEngine.UI;

using Fabric;

using Princess.Game.UX.Elements;
using Princess.Utils;


namespace Princess.Game.UX.Screens
{
    //--------------------------------------------------------------------------

    public class ConfirmExitScreen : ClosableScreen
    {
        private const string PREFAB_PATH = "UI/Prefab/Settings/ui_confirm_exit";

        private const string OK_BUTTON = "ok_button";

        public ConfirmExitScreen() : base(PREFAB_PATH, false) { }

        #region required base methods
        protected override DepthLayer Layer { get { return DepthLayer.LOADING; } }
        protected override bool BlockCloseDuringTutorial { get { return false; } }
        public override string ScreenTypeName { get { return "ConfirmExitScreen"; } }
        protected override bool LoadAsResource { get { return true; } }
        

        //--------------------------------------------------------------------------

        protected override void OnScreenLoaded()
        {
            SetupButtons();

            // The flag is read at click time, so close buttons wired after a delay still play the
            // sound.
            WillPlayCloseButtonClick = true;

            base.OnScreenLoaded();
        }


        private void SetupButtons()
        {
            var okButton = GetElement<Button>(OK_BUTTON);
            okButton.onClick.AddListener(OKButtonPressed);
        }
        #endregion

        // --------------------------------------------------------------------

        private void OKButtonPressed()
        {
            AudioManager audioManager = Service.Get<AudioManager>();
            if (audioManager != null)
            {
                audioManager.PlaySound("UI/Button", string.Empty);
            }

            // True marks confirmation; the close buttons pass null instead.
            Close(true);
        }
    }
}
