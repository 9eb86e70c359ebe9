using Boomlagoon.JSON;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Utils;
using Princess.Game.Cameras;
using Princess.Utils.Json;
using UnityEngine;
using Princess.Game.Data;

namespace Princess.Game.Player.Module.TutorialModule
{
    /// <summary>
    /// One step of a tutorial group. Subclasses override Start and End for their own kind of
    /// interaction, and all of its settings are read from the group's JSON through FromJson.
    /// </summary>
    public abstract class TutorialSegment : IJsonSerializable
    {
       #region Fields

        /// <summary> Target location to move the camera to start off this segment of tutorial.</summary>
        private Vector2 targetTilePosition;

        /// <summary> If the segment has a move camera target location to start the tutorial on.</summary>
        protected bool hasTargetTile;

        /// <summary> Target zoom value for the camera. [0.0-1.0] low to high zoom.</summary>
        private float zoomValue;

        /// <summary> If this tutorial segment has a custom zoom value to set the camera to at the start of the segment.</summary>
        protected bool hasZoomValue;

        /// <summary> Hack value for the zoom because Tutorial art is off. </summary>
        private float zoomHack;

        /// <summary> Internal timed event for the start delay.</summary>
        private TimedEvent startDelayTimedEvent;

        #endregion

        #region Constructors

        /// <summary> Constructor. </summary>
        public TutorialSegment()
        {
            // The zoom offset is read once, when the segment is built, so it must be in place
            // before FromJson runs; without GameData it stays at 0.
            GameData gameData = Service.Get<GameData>();
            if (gameData != null)
            {
                zoomHack += gameData.GetConstantItemFloat("CAMERA_TUTORIAL_ZOOM_HACK");
            }
        }

        #endregion

        #region Properties

        /// <summary> Type of segment. </summary>
        public virtual TutorialType Type { get; protected set; }

        /// <summary> Content group uid. </summary>
        public string Uid { get; private set; }

        /// <summary> Description of the objective of the segment. Used highlighting. </summary>
        public string Objective { get; private set; }

        /// <summary> Uid of tutorial text content associated with this segment. </summary>
        public string TutorialTextUid { get; private set; }

        /// <summary> Position of the tutorial text on screen. </summary>
        public string TextLocation { get; private set; }

        /// <summary> If the player can close the dialog himself or automatically when the next segment comes around. </summary>
        public bool CanCloseText { get; protected set; }

        /// <summary> If we should shroud the UI so that the player can't click anywhere except the objective.</summary>
        public bool ShowUIShroud { get; protected set; }

        /// <summary> Name of the entity to highlight for the speed up screen. </summary>
        public string SpeedUpEntity { get; private set; }

        /// <summary> Name of the helper animation to play near the thing to interact with. </summary>
        public string GuidanceAnimation { get; private set; }

        /// <summary> If false, prevent advanced edit mode toggling during this segment. </summary>
        public virtual bool AllowAdvancedEditMode { get { return true; } }

        /// <summary> Amount of seconds to delay before starting. </summary>
        public float StartDelay { get; private set; }

        /// <summary> Alias for the tutorial module. </summary>
        protected TutorialModule TutorialModule
        {
            get
            {
                GamePlayer player = Service.Get<GamePlayer>();
                if (player != null)
                {
                    TutorialModule tutorialModule = player.GetModule<TutorialModule>();
                    if (tutorialModule != null)
                    {
                        return tutorialModule;
                    }
                }
                return null;
            }
        }

        /// <summary> Strong reference to container. </summary>
        public TutorialGroup Group { get; set; }

        #endregion

        #region Public Functions

        /// <summary> Starts the segment, after its delay. </summary>
        public void StartWithDelay(bool skipSegmentStartDelay = false)
        {
            // A delay of zero or less starts the segment at once, just as skipping the delay does.
            if (skipSegmentStartDelay || StartDelay <= 0)
            {
                this.Start();
            }
            else
            {
                startDelayTimedEvent =
                    Service.Get<GameEvents>().StartTimedEvent(StartDelay, () =>
                    {
                        // The handle is cleared before Start runs so that a later End does not try
                        // to stop a timer that has already fired.
                        startDelayTimedEvent = null;
                        this.Start();
                    });
            }
        }

        /// <summary> Start the ui segment. </summary>
        protected virtual void Start()
        {
            if (!string.IsNullOrEmpty(TutorialTextUid) && TutorialModule != null)
            {
                TutorialModule.EnableTutorialDialog(TutorialTextUid, CanCloseText, TextLocation);
            }

            if (hasTargetTile)
            {
                // The tile is turned into a world position here, at start time, and not when the
                // JSON is read.
                Service.Get<LocationCamera>().MoveTo(GameWorld.GetWorldPosition(targetTilePosition));
            }

            if (hasZoomValue)
            {
                Service.Get<LocationCamera>().ZoomToPercent(zoomValue);
            }
        }

        /// <summary> End the ui segment. </summary>
        public virtual void End()
        {
            if (startDelayTimedEvent != null)
            {
                // Ending before the delay runs out cancels the pending start, so Start never fires
                // for a segment that has already ended.
                Service.Get<GameEvents>().StopTimedEvent(startDelayTimedEvent);
                startDelayTimedEvent = null;
            }

            // Dialogs the player can close are left open when the segment ends; only dialogs
            // without a close option are removed here.
            if (!CanCloseText && TutorialModule != null)
            {
                TutorialModule.DisableTutorialDialog();
            }
        }

        /// <summary> Whether the speed up entity is ready to collect, so this step can be skipped. </summary>
        public bool SkipStep()
        {
            if (!string.IsNullOrEmpty(SpeedUpEntity))
            {
                Location location = Service.Get<Location>();
                if (location != null)
                {
                    Entity speedupEntity = location.GetFirstEntity(SpeedUpEntity);
                    // The step can be skipped only when the first entity with that name is ready
                    // to collect; any other entity of the same name is not checked.
                    if (speedupEntity != null && speedupEntity.IsReadyToCollect)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        #region IJSonSerializable

        public virtual void FromJson(JSONObject json)
        {
            // These keys are cast without any presence check, and only tile, zoom and showUIShroud
            // are optional.
            StartDelay = (float)json["startDelay"];
            Objective = (string)json["objective"];
            Uid = (string)json["uid"];
            TutorialTextUid = (string)json["tutorialText"];
            TextLocation = (string)json["textLocation"];
            CanCloseText = (bool)json["canCloseText"];
            SpeedUpEntity = (string)json["speedUpEntity"];
            GuidanceAnimation = (string)json["guidanceAnimation"];
            if (json.ContainsKey("tile"))
            {
                hasTargetTile = true;
                targetTilePosition = (Vector2)json["tile"];
            }
            if (json.ContainsKey("zoom"))
            {
                hasZoomValue = true;
                // The offset is added before the clamp, so the result stays within 0 to 1; for
                // example, a zoom of 0.9 plus an offset of 0.2 becomes 1.0.
                zoomValue = (float)json["zoom"] + zoomHack;
                zoomValue = Mathf.Clamp(zoomValue, 0f, 1f);
            }
            // The shroud is off by default when the key is absent.
            ShowUIShroud = json.ContainsKey("showUIShroud") ? (bool)json["showUIShroud"] : false;
        }

        public virtual JSONObject ToJson()
        {
            JSONObject json = new JSONObject();
            json["startDelay"] = StartDelay;
            json["type"] = Type;
            json["objective"] = Objective;
            json["uid"] = Uid;
            json["tutorialText"] = TutorialTextUid;
            json["textLocation"] = TextLocation;
            json["canCloseText"] = CanCloseText;
            json["speedUpEntity"] = SpeedUpEntity;
            json["showUIShroud"] = ShowUIShroud;
            json["guidanceAnimation"] = GuidanceAnimation;
            if (hasTargetTile)
            {
                json["tile"] = targetTilePosition;
            }
            if (hasZoomValue)
            {
                // The value written here already includes the offset and the clamp, so reading it
                // back adds the offset a second time.
                json["zoom"] = zoomValue;
            }
            return json;
        }

        #endregion
    }
}
