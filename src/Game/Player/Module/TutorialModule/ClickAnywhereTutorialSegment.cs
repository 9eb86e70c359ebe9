namespace Princess.Game.Player.Module.TutorialModule
{
    public class ClickAnywhereTutorialSegment : TutorialSegment
    {
        public override TutorialType Type { get { return TutorialType.ClickAnywhere; } }

        /// <summary>
        /// Lets the player dismiss the text by clicking anywhere, with no shroud blocking the
        /// screen.
        /// </summary>
        protected override void Start()
        {
            // Set the flag so we can click in the next segment
            CanCloseText = true;
            // Must be set before base.Start, which presumably reads these flags when it shows the
            // dialog.
            ShowUIShroud = false;
            base.Start();
        }
    }
}
