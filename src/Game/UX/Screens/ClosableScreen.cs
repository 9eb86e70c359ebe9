/*
 * Gives screens up to three optional close buttons, found by name, plus a replaceable back action.
 * The close buttons are wired right after load when intro and outro animations are skipped or the
 * screen sits on the tutorial layer, and half a second later otherwise. Until then, AllowClose is
 * false and close clicks are ignored. A click is refused during an unfinished tutorial when
 * BlockCloseDuringTutorial is true. Otherwise it hides every close and back button, optionally
 * plays a click sound and closes with a null result. ShowCloseButtons reverses the hiding for a
 * screen that stays open.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Princess.Utils;
using Princess.Game.Player;
using Princess.Game.Events;

namespace Princess.Game.UX.Screens
{
    public abstract class ClosableScreen : ScreenBase
    {
        private Button buttonClose;
        private Button buttonClose2;
        private Button buttonClose3;
        /// <summary>
        /// Defaults to false, so the screen cannot be closed by button before SetupCloseButton
        /// runs.
        /// </summary>
        private bool allowClose;

        public List<Button> BackButtons;
        public bool WillPlayCloseButtonClick;

        // --------------------------------------------------------------------

        protected ClosableScreen(string assetName, bool closeOthers = true)
            : base(assetName, closeOthers)
        {
            WillPlayCloseButtonClick = false;
            BackButtons = new List<Button>();
        }

        // --------------------------------------------------------------------

        private Button CurrentBackButton { get; set; }
        /// <summary>
        /// When set, InvokeCloseButton calls this instead of using any close button.
        /// </summary>
        private Action<Button> CurrentBackDelegate;

        /// <summary>
        /// Subclasses return false to let the close buttons work while the tutorial is unfinished.
        /// </summary>
        protected virtual bool BlockCloseDuringTutorial
        {
            get { return true; }
        }

        public virtual bool AllowClose
        {
            get { return allowClose; }
            // Shows or hides each close button found so far; before SetupCloseButton they are null
            // and only the flag changes.
            set
            {
                allowClose = value;
                if (buttonClose != null)
                {
                    buttonClose.gameObject.SetActive(allowClose);
                }
                if (buttonClose2 != null)
                {
                    buttonClose2.gameObject.SetActive(allowClose);
                }
                if (buttonClose3 != null)
                {
                    buttonClose3.gameObject.SetActive(allowClose);
                }
            }
        }


        protected override void OnScreenLoaded()
        {
            if (skipIntroAndOutroAnimations || (Layer == DepthLayer.TUTORIAL))
            {
                SetupCloseButton();
            }
            else
            {
                // Delays wiring by 0.5 seconds; during that time, with the base AllowClose,
                // neither clicks nor InvokeCloseButton can close the screen through
                // OnButtonCloseClicked.
                Service.Get<GameEvents>().StartTimedEvent(.5f, SetupCloseButton);
            }

           

            base.OnScreenLoaded();
        }

        private void SetupCloseButton()
        {
            if (TryGetElement("close_button", out buttonClose))
            {
                buttonClose.onClick.AddListener(OnButtonCloseClicked);
            }
            if (TryGetElement("close_button2", out buttonClose2))
            {
                buttonClose2.onClick.AddListener(OnButtonCloseClicked);
            }
            if (TryGetElement("close_button3", out buttonClose3))
            {
                buttonClose3.onClick.AddListener(OnButtonCloseClicked);
            }

            // Setting the property shows the found buttons and lets OnButtonCloseClicked proceed.
            AllowClose = true;
        }

        protected void OnButtonCloseClicked()
        {
            PlayerData playerData = Service.Get<PlayerData>();

            if (playerData != null && !playerData.TutorialComplete() && BlockCloseDuringTutorial)
            {
                return;
            }

            if (!AllowClose)
            {
                // Ignore clicks if we are not allowed to close the dialog
                return;
            }

            // Every button is hidden before closing, so none can be clicked again while the close
            // runs.
            if (buttonClose != null)
            {
                buttonClose.gameObject.SetActive(false);
            }
            if (buttonClose2 != null)
            {
                buttonClose2.gameObject.SetActive(false);
            }
            if (buttonClose3 != null)
            {
                buttonClose3.gameObject.SetActive(false);
            }
            if (CurrentBackButton != null)
            {
                CurrentBackButton.gameObject.SetActive(false);
            }

            if (WillPlayCloseButtonClick && Service.IsSet<AudioManager>())
            {
                Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
            }

            Close(null);
        }

        /// <summary>
        /// This function restores the close buttons if the screen isn't really closed so that they can be displayed again.
        /// </summary>
        protected void ShowCloseButtons()
        {
            if (buttonClose != null)
            {
                buttonClose.gameObject.SetActive(true);
            }
            if (buttonClose2 != null)
            {
                buttonClose2.gameObject.SetActive(true);
            }
            if (buttonClose3 != null)
            {
                buttonClose3.gameObject.SetActive(true);
            }
            if (CurrentBackButton != null)
            {
                CurrentBackButton.gameObject.SetActive(true);
            }
            // Clears the closed state so the screen counts as open again.
            IsClosed = false;
        }

        public void SetBackButton(Button button, Action<Button> handler)
        {
            CurrentBackButton = button;
            CurrentBackDelegate = handler;
        }

        /// <summary>
        /// The reset delegate closes directly, skipping the tutorial and AllowClose checks in
        /// OnButtonCloseClicked.
        /// </summary>
        public void ResetBackButtonToClose()
        {
            CurrentBackButton = buttonClose;
            CurrentBackDelegate = button => Close(null);
        }

        /// <summary>
        /// Precedence: the back delegate first, then a simulated click on the first close button,
        /// which runs its listeners, then the close handler itself.
        /// </summary>
        public void InvokeCloseButton()
        {
            if (CurrentBackDelegate != null)
            {
                CurrentBackDelegate(CurrentBackButton);
            }
            else if (buttonClose != null)
            {
                buttonClose.onClick.Invoke();
            }
            else
            {
                OnButtonCloseClicked();
            }
        }

        // --------------------------------------------------------------------

        public override void Close(object modalResult = null)
        {
            base.Close(modalResult);
        }
    }
}
