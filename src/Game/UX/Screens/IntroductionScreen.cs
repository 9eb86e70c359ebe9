/*
 * Shows a tutorial dialog with localized text and an optional character picture on the tutorial
 * layer, playing an animator state each time it turns visible. Built with a text uid, it fills its
 * text on load and a plain Close closes it; otherwise Enable supplies the text, the close rule and
 * the animator state, and Disable only hides it. While enabled it listens for screens being added,
 * removed or changing visibility, and shows itself only while the topmost visible window matches
 * the screen named by the active UI tutorial segment. Closing also advances a click-anywhere
 * tutorial segment.
 */
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Data.Tables;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.UX.Elements.Container;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Fabric;
using Princess.Game.UX.Elements;

namespace Princess.Game.UX.Screens
{
    public class IntroductionScreen : ClosableScreen
    {
        private const string PREFAB_PATH = "UI/Prefab/tutorial/ui_tutorial_dialog";
        private const string MAIN_TEXT = "main_text";
        private const string CHARACTER_IMAGE = "character_image";
        private const string POSITION_ANIMATOR = "character_dialog";

        private string mainTextUid;
        private string characterPrefab;
        private string positionState;

        private Text mainText;
        private Animator positionAnimator;

        /// <summary>
        /// Zero means not registered; the three ids are filled together and cleared together, so
        /// the first stands for the set.
        /// </summary>
        private int screenAddedEventId = 0;
        private int screenRemovedEventId = 0;
        private int screenVisibilityChangedEventId = 0;

        public IntroductionScreen()
            : base(PREFAB_PATH, true)
        {
            
        }

        public IntroductionScreen( string mainTextUid, string characterPrefab )
            : base( PREFAB_PATH, true )
        {
            this.mainTextUid = mainTextUid;
            this.characterPrefab = characterPrefab;
        }
        
        protected override DepthLayer Layer => DepthLayer.TUTORIAL;
        public override string ScreenTypeName { get { return "IntroductionScreen";} }
        public override bool FilterEntityInputWhenOpen => false;

        protected override void OnScreenLoaded()
        {
            mainText = GetElement<Text>(MAIN_TEXT);
            if (!string.IsNullOrEmpty(mainTextUid))
            {
                mainText.text = Service.Get<StringData>().GetString(mainTextUid);
            }
            
            if(!string.IsNullOrEmpty(characterPrefab))
            {
                Image characterImage = GetElement<Image>(CHARACTER_IMAGE);
                LoadIcon(characterImage, "UI/Textures/character/" + characterPrefab, true);
            }
            
            GameObject positionAnimatorObject = GetElement(POSITION_ANIMATOR);
            positionAnimator = positionAnimatorObject.GetComponent<Animator>();

            // Starts hidden after the base setup; Enable or the segment sync shows it.
            base.OnScreenLoaded();

            Visible = false;
        }

        public override bool Visible
        {
            get { return base.Visible; }
            set
            {
                // Computed before base.Visible changes, so only a hidden-to-visible change plays
                // the state. Example: false to true plays it; true to true or any change to false
                // does not.
                bool changeState = value && value != Visible;
                
                base.Visible = value;

                if( changeState && !string.IsNullOrEmpty(positionState) && positionAnimator != null)
                {
                    positionAnimator.Play( positionState );

                    Log.Info("IntroScreen.Visible.set: {0} / {1}", value, positionState);
                }
            }
        }

        public void Enable(string mainTextUid, bool allowClose, string positionState)
        {
            Log.Info( "IntroScreen.Enable.positionState: {0} / {1}", mainTextUid, positionState );
            
            // The text is written only once the prefab is loaded; the parameter shadows the field,
            // which keeps its constructor value.
            if(mainText != null)
                mainText.text = Service.Get<StringData>().GetString(mainTextUid);

            this.positionState = positionState;
            this.AllowClose = allowClose;

            // Shown before listeners are added; the sync right after may hide it again when the
            // topmost window does not match the segment.
            Visible = true;

            AddScreenEventListeners();
            SyncVisibilityToUISegmentScreen();
        }
        public void Disable()
        {
            RemoveScreenEventListeners();

            Visible = false;
        }

        public override void Close(object modalResult = null)
        {
            // The && binds first, so this reads (a true modal result) or (constructed with a text
            // uid).
            if (modalResult != null && (bool)modalResult == true || !string.IsNullOrEmpty(mainTextUid))
            {
                RemoveScreenEventListeners();
                base.Close(null);
            }
            else
            {
                // Otherwise the screen only hides and stays open for a later Enable.
                Disable();
            }

            // Runs after either branch: an active ClickAnywhere segment gets the inherited
            // updateTutorial and tutorialSegmentCompleted flags set before UpdateTutorial.
            GamePlayer player = Service.Get<GamePlayer>();
            if (player != null)
            {
                TutorialModule tutorialModule = player.GetModule<TutorialModule>();
                if (tutorialModule != null)
                {
                    if (tutorialModule.ActiveSegment != null)
                    {
                        if (tutorialModule.ActiveSegment.Type == TutorialType.ClickAnywhere)
                        {
                            updateTutorial = true;
                            tutorialSegmentCompleted = true;
                            UpdateTutorial();
                        }
                    }
                }
            }
        }

        private void AddScreenEventListeners()
        {
            GameEvents gameEvents = Service.Get<GameEvents>();
            
            // Skipped when already registered, so a second Enable adds no second set of handlers.
            if (screenAddedEventId == 0)
            {
                screenAddedEventId = gameEvents.AddEventHandler(GameEventType.SCREEN_ADDED,
                    (args) =>
                    {
                        SyncVisibilityToUISegmentScreen();
                    });
                screenRemovedEventId = gameEvents.AddEventHandler(GameEventType.SCREEN_REMOVED,
                    (args) =>
                    {
                        SyncVisibilityToUISegmentScreen();
                    });
                screenVisibilityChangedEventId = gameEvents.AddEventHandler(GameEventType.SCREEN_VISIBILITY_CHANGED,
                    (args) =>
                    {
                        SyncVisibilityToUISegmentScreen();
                    });
            }
        }

        private void RemoveScreenEventListeners()
        {
            GameEvents gameEvents = Service.Get<GameEvents>();

            if (screenAddedEventId != 0)
            {
                gameEvents.RemoveEventHandler(GameEventType.SCREEN_ADDED, screenAddedEventId);
                gameEvents.RemoveEventHandler(GameEventType.SCREEN_REMOVED, screenRemovedEventId);
                gameEvents.RemoveEventHandler(GameEventType.SCREEN_VISIBILITY_CHANGED, screenVisibilityChangedEventId);
                screenAddedEventId = 0;
                screenRemovedEventId = 0;
                screenVisibilityChangedEventId = 0;
            }
        }

        /// <summary>
        /// Leaves visibility unchanged when there is no player, module, UI segment or segment text.
        /// Example: if the segment names "LevelUpScreen" and that screen is the topmost visible
        /// window, the dialog shows; any other topmost window, or none, hides it.
        /// </summary>
        private void SyncVisibilityToUISegmentScreen()
        {
            GamePlayer player = Service.Get<GamePlayer>();
            if (player != null)
            {
                TutorialModule tutorialModule = player.GetModule<TutorialModule>();
                if (tutorialModule != null)
                {
                    UITutorialSegment uiSegment = tutorialModule.ActiveSegment as UITutorialSegment;
                    if (uiSegment != null)
                    {
                        if (!string.IsNullOrEmpty(uiSegment.TutorialTextUid))
                        {
                            ScreenBase screenBase = Service.Get<ScreenManager>().GetTopmostVisibleScreen(DepthLayer.WINDOW);
                            bool visible = screenBase != null && screenBase.ScreenTypeName == uiSegment.Screen;
                            // Skipping equal values avoids calling the setter on every screen
                            // event.
                            if (Visible != visible)
                            {                          
                                Visible = visible; 
                            }
                        }
                    }
                }
            }
        }
    }
}
