/*
 * Handles the Escape key (the Android back button in Unity), checking it on each frame update from
 * the moment of construction until Dispose unsubscribes. Before the tutorial is complete, the key
 * always asks to quit. Afterwards it triggers the close button of the closable screen returned by
 * the ScreenManager for DepthLayer.ERROR, and falls back to a quit confirmation when there is none
 * or that screen refuses to close.
 */
using UnityEngine;
using Princess.Game.Events;
using UnityEngine.EventSystems;
using Princess.Utils;
using System;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.Player;
using Princess.Game.Meta;

namespace Princess.Game.UserInput
{
    public class BackButtonManager : IDisposable
    {
        public BackButtonManager()
        {
            Service.Get<GameEvents>().FrameUpdate += OnUpdate;
        }

        public void Dispose()
        {
            Service.Get<GameEvents>().FrameUpdate -= OnUpdate;
        }

        public void OnUpdate(float dt)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                HandleBackButton();
            }
        }

        private void HandleBackButton()
        {
            // During the tutorial, screens are never closed by back; only the exit confirmation is
            // offered.
            if (!PlayerData.IsTutorialComplete)
            {
                TryQuit();
                return;
            }

            ClosableScreen screen = Service.Get<ScreenManager>().GetTopmostClosableScreen(DepthLayer.ERROR);
            // A screen with AllowClose false does not block the key; the quit confirmation is
            // shown instead.
            if (screen != null && screen.AllowClose)
            {
                screen.InvokeCloseButton();
                return;
            }

            TryQuit();
        }

        private void TryQuit()
        {
            Action exitAction = () =>
            {
                Utilities.QuitGame();
            };

            // Quitting is deferred to the confirmation screen, which receives exitAction; nothing
            // exits here directly.
            Service.Get<ScreenManager>().ShowConfirmation<ConfirmExitScreen>(exitAction, null);
        }
    }

}
