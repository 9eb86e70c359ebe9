/*
 * Shows a notice with the whole number of days left until the application's final UTC date, closed
 * by an acknowledge button. OnScreenLoaded looks up the elements, then writes the count.
 */
using System;

using UnityEngine.UI;

using Princess.Game.Server.Veltanor.TransferObjects;
using Princess.Game.Data;

using Princess.Game.Server.Commands.Player;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using Fabric;

namespace Princess.Game.UX.Screens
{
    public class SunsetScreen : ScreenBase
    {
        #region Constants

        private const string PREFAB_PATH = "UI/Prefab/ErrorWindow/ui_sunset";

        // UI Text
        private const string ACKNOWLEDGE_BUTTON = "acknowledge_button";
        private const string DAYS_LEFT_TEXT = "time_remaining_days_text";

        #endregion

        #region Constructors

        public SunsetScreen()
            : base(PREFAB_PATH, true)
        {
            
        }

        #endregion

        #region Variables

        private Text daysLeftText;

        #endregion

        #region Properties

        protected override DepthLayer Layer
        {
            get { return DepthLayer.ERROR; }
        }

        public override string ScreenTypeName
        {
            get { return "SunsetScreen"; }
        }

        protected override bool LoadAsResource
        {
            get { return true; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The base load runs before the elements are looked up; the count is written only if the
        /// days text element was found.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            LoadUIElements();

            if (daysLeftText != null)
            {
                // Calculate the time remaining from now until the expiration time of the application
                float timeLeft = (float)(Constants.Application.finalDateTimeUtc - DateTime.UtcNow).TotalDays;
                // Partial days are dropped and the result is clamped to 0..99. For example, 3.7
                // days shows 3, a date already passed gives a negative value and shows 0, and 150
                // days shows 99.
                timeLeft = Mathf.Floor(timeLeft);
                int intTimeLeft = (int)Mathf.Clamp(timeLeft, 0f, 99f);
                daysLeftText.text = intTimeLeft.ToString();
            }
        }

        private void LoadUIElements()
        {
            daysLeftText = GetElement<Text>(DAYS_LEFT_TEXT);

            Button btn;
            // The button is optional, and without it no listener is added. A click plays the
            // button sound if an AudioManager exists, then closes the screen.
            if(TryGetElement<Button>(ACKNOWLEDGE_BUTTON, out btn) == true)
            {
                btn.onClick.AddListener(() =>
                {
                    AudioManager audioManager = Service.Get<AudioManager>();

                    if (audioManager != null)
                    {
                        audioManager.PlaySound("UI/Button", string.Empty);
                    }

                    Close();
                });
            }
        }

        #endregion
    }
}
