/*
 * Tutorial step whose work happens in the HUD: Start hands the objective to the HUD screen when
 * one is open, and End clears the tutorial arrow and input shroud through the player's tutorial
 * module.
 */
namespace Princess.Game.Player.Module.TutorialModule
{
    using System;
    using Princess.Utils;
    using Princess.Game.UX;
    using Princess.Game.UX.Screens;

    public class HudTutorialSegment : TutorialSegment
    {
        public override TutorialType Type { get { return TutorialType.InteractWithHud; } }

        protected override void Start()
        {
            base.Start();

            HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            // With no HUD screen, the segment starts without any HUD guidance.
            if (hud != null)
            {
                hud.StartTutorialSegment(Objective);
            }
        }

        public override void End()
        {
            base.End();

            GamePlayer player = Service.Get<GamePlayer>();
            if (player != null)
            {
                TutorialModule tutorialModule = player.GetModule<TutorialModule>();
                if (tutorialModule != null)
                {
                    tutorialModule.DisableTutorialArrow();
                    tutorialModule.DisableInputShroud();
                }
            }
        }
    }
}
