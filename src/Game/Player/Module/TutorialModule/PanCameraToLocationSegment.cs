/*
 * Tutorial step that only carries a target tile from its JSON and ends as soon as it starts; the
 * tile is read from and written back under "tile".
 */
namespace Princess.Game.Player.Module.TutorialModule
{
    using Boomlagoon.JSON;
    using UnityEngine;

    public class PanCameraToLocationSegment : TutorialSegment
    {
        private Vector2 targetTilePosition;

        public override TutorialType Type { get { return TutorialType.PanCameraToLocation; } }

        protected override void Start()
        {
            base.Start();

            // Immediately end this segment. It is only used to trigger the pan from the UI Controller
            this.TutorialModule.GotoNextSegment(true);
        }

        public override void FromJson(JSONObject json)
        {
            base.FromJson(json);

            Type = TutorialType.PanCameraToLocation;
            // The tile is stored as a Vector2, and ToJson writes it back unchanged.
            targetTilePosition = (Vector2)json["tile"];
        }

        public override JSONObject ToJson()
        {
            JSONObject jsonSegment = base.ToJson();
            jsonSegment["tile"] = targetTilePosition;
            return jsonSegment;
        }
    }
}
