/*
 * Defines a tutorial segment of the InteractWithUI kind that also carries a screen name and a
 * scroll view uid, both read from and written to JSON with the base fields. When it ends, it
 * clears the tutorial arrow and input shroud through the player's TutorialModule.
 */
using System;
using Boomlagoon.JSON;
using Princess.Game.UX;
using Princess.Utils;

namespace Princess.Game.Player.Module.TutorialModule
{
    public class UITutorialSegment : TutorialSegment
    {
        public UITutorialSegment()
        {

        }

        public string Screen
        {
            get;
            private set;
        }

        public string ScrollViewUid
        {
            get;
            private set;
        }

        public override TutorialType Type
        {
            get
            {
                return TutorialType.InteractWithUI;
            }
        }

        protected override void Start()
        {
            base.Start();
        }

        /// <summary>
        /// Base cleanup runs first; the UI cleanup is skipped without error when no GamePlayer
        /// service or TutorialModule is found.
        /// </summary>
        public override void End()
        {
            base.End();

            var player = Service.Get<GamePlayer>();
            if (player != null)
            {
                var tutorial = player.GetModule<TutorialModule>();
                if (tutorial != null)
                {
                    // clean up any UI
                    tutorial.DisableTutorialArrow();
                    tutorial.DisableInputShroud();
                }
            }
        }

        public override void FromJson(JSONObject json)
        {
            base.FromJson(json);
            Screen = (string) json["screen"];
            ScrollViewUid = (string) json["scrollViewUid"];
            Type = TutorialType.InteractWithUI;
        }

        public override JSONObject ToJson()
        {
            // Writes the same two keys FromJson reads, so a round trip keeps them.
            var result = base.ToJson();
            result["screen"] = Screen;
            result["scrollViewUid"] = ScrollViewUid;
            return result;
        }
    }
}
