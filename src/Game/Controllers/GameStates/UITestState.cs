/*
 * Integration test that creates four screens in turn (marketplace, settings, HUD and an error
 * screen with empty text), loads each one, waits until it reports loaded and then closes it. A
 * screen that takes more than two seconds of real time to load fails an assertion. After the last
 * screen and a two-second pause, TestsDone is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Princess.Game.Events;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Test.Integration;
using UnityEngine;

namespace Princess.Game.Controllers.GameStates
{
    public class UITestState : TestState
    {
        public UITestState()
        {
        }

        public string Location = "loc_frozen";
        
        /// <summary>
        /// Filled by SetupScreens on each RunShowScreens call, so running the coroutine twice would
        /// add the creators again and show each screen twice.
        /// </summary>
        private List<Func<ScreenBase>> screenCreators = new List<Func<ScreenBase>>();
        
        public override void StartTest()
        {
            Service.Get<GameEvents>().StartCoroutine(RunShowScreens());
        }

        private void SetupScreens()
        {
            screenCreators.Add(() => new MarketplaceScreen());
            screenCreators.Add(() => new SettingsScreen());
            screenCreators.Add(() => new HUD());
            screenCreators.Add(() => new ErrorScreen(string.Empty, string.Empty, false, 0));
        }

        private IEnumerator RunShowScreens()
        {
            SetupScreens();

            foreach (Func<ScreenBase> creator in screenCreators)
            {
                // A null creator is skipped, but the loop still waits one frame before the next
                // creator.
                if (creator != null)
                {
                    ScreenBase screen = creator();

                    screen.Load();

                    float start = Time.realtimeSinceStartup;
                    // realtimeSinceStartup ignores Time.timeScale, so the two-second limit holds
                    // even if game time is paused.
                    while (!screen.IsLoaded)
                    {
                        const float MaxTimeToLoad = 2f;
                        
                        Assert.False((Time.realtimeSinceStartup - start) > MaxTimeToLoad, 
                            "UI Screen {0} load request time out.", screen.GetType().Name);
                        
                        yield return new WaitForEndOfFrame();
                    }

                    screen.Close();
                }
                
                yield return new WaitForEndOfFrame();
            }

            yield return new WaitForSeconds(2f);

            TestsDone = true;
        }

        /// <summary>
        /// Loads a screen without waiting for it or closing it; a null creator does nothing.
        /// </summary>
        private void ShowScreen(Func<ScreenBase> create)
        {
            if (null == create) return;

            ScreenBase screen = create();
            screen.Load();
        }
    }
}
