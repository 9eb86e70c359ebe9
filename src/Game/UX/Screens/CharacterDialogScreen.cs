namespace Princess.Game.UX.Screens
{
    using Princess.Game.Asset;
    using Princess.Game.Data;
    using Princess.Game.Data.Items;
    using Princess.Game.Events;
    using Princess.Utils;
    using Princess.Utils.Diagnostics;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Class that defines the character dialog screen.
    /// </summary>
    public class CharacterDialogScreen : ClosableScreen
    {
        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/Conversations/ui_dialog_2d";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string MAIN_TEXT = "maintext";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string CHARACTER_ONE = "leftCharacterImage";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string CHARACTER_TWO = "rightCharacterImage";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string CHARACTER_ONE_NAME = "charactername1";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string CHARACTER_TWO_NAME = "charactername2";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string CHARACTER_ONE_TRANSITION_ANIMATOR = "left2dCharacter";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string CHARACTER_TWO_TRANSITION_ANIMATOR = "right2dCharacter";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string NEXT_ARROW = "next_arrow";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string BACK_ARROW = "back_arrow";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string NEXT_BUTTON = "next_button";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string BACK_BUTTON = "back_button";

        /// <summary>
        /// Key to access the Data.
        /// </summary>
        private const string CLOSE_ICON = "close_icon";


        /// <summary>
        /// Variable representing the name of the transition integer passed to all animators so they know the type of transition to play.
        /// </summary>
        private string characterTransitionIntegerName = "characterTransition";

        /// <summary>
        /// Variable representing the name of the slide transition animation clip in the transition animator.
        /// </summary>
        private string slideTransitionClipName = "conversationCharacterRightOut";

        /// <summary>
        /// Variable representing the name of the fade transition animation clip in the transition animator.
        /// </summary>
        private string alphaTransitionClipName = "conversationAlphaRightOut";

        /// <summary>
        /// The main dialog line object
        /// </summary>
        private Text mainText;

        /// <summary>
        /// The right arrow image that displays on the next dialog button
        /// </summary>
        private Image nextArrow;

        /// <summary>
        /// The back arrow image that displays on the previous dialog button
        /// </summary>
        private Image backArrow;

        /// <summary>
        /// The next dialog button
        /// </summary>
        private Button nextButton;

        /// <summary>
        /// the previous dialog button
        /// </summary>
        private Button backButton;

        /// <summary>
        /// the game object for the first character icon
        /// </summary>
        private Image activeLeftSpeaker;

        /// <summary>
        /// the game object for the second character icon
        /// </summary>
        private Image activeRightSpeaker;

        /// <summary>
        /// Text representing the current left character name.  So we can turn it off once the character who is speaking has changed.
        /// </summary>
        private Text characterOneName;

        /// <summary>
        /// Text representing the current right character name.  So we can turn it off once the character who is speaking has changed.
        /// </summary>
        private Text characterTwoName;

        /// <summary>
        /// Animator that defines the transition animation for the left speaker.  To allow differing animations for left and right.
        /// </summary>
        private Animator leftTransitionAnimator;
        
        /// <summary>
        /// Animator that defines the transition animation for the right speaker.  To allow differing animations for left and right.
        /// </summary>
        private Animator rightTransitionAnimator;

        /// <summary>
        /// OCne the conversation is complete we fade in an icon to close the screen
        /// </summary>
        private Image closeIcon;

        /// <summary>
        /// Actor texture dictionary
        /// </summary>
        private Dictionary<string, Tuple<Sprite, string>> actors;

        /// <summary>
        /// The TimedEvent that controls the spacing of the transition between characters
        /// </summary>
        private TimedEvent activeSpeakerTransitionEvent;

        /// <summary>
        /// Represents the Conversation UID to be used by the dialog system.
        /// </summary>
        private string conversationUid;

        /// <summary>
        /// Reference to the conversationItem
        /// </summary>
        private ConversationItem conversationItem;

        /// <summary>
        /// Determines the current index of the script that's being displayed on the screen
        /// </summary>
        private int scriptIndex;

        /// <summary>
        /// Determines whether the Characters have been loaded already.  Used to prevent the issue of characters not being assigned on the inna
        /// </summary>
        private bool charactersLoaded;

        /// <summary>
        /// Determines whether the screen has been loaded or not.  Used to prevent the issue of characters not being assigned on the inna
        /// story screen due to inconsistent ordering of loaded items.
        /// </summary>
        private bool screenLoaded;

        /// <summary>
        /// Reference to the audio manager used to play the screen sounds
        /// </summary>
        private AudioManager audioManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="Princess.Game.UX.Screens.CharacterDialogScreen"/> class.
        /// </summary>
        /// <param name="conversationUid">The current conversation UID.</param>
        public CharacterDialogScreen(string conversationUid)
            : base(PREFAB_PATH, true)
        {
            this.conversationUid = conversationUid;
            Service.Get<GameData>().TryGetItem<ConversationItem>(conversationUid, out this.conversationItem);
            this.actors = new Dictionary<string, Tuple<Sprite, string>>();
        }

        /// <summary>
        /// Gets the layer of this screen 
        /// </summary>
        protected override DepthLayer Layer
        {
            // this screen needs have it go above the background so it be seen
            get { return DepthLayer.WINDOW; }
        }

        public override string ScreenTypeName
        {
            get
            {
                return "CharacterDialogScreen";
            }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get
            {
                return Game.UX.ScreenQueueOrder.CONVERSATION_SCREEN;
            }
        }

        /// <summary>
        /// This block the closure of the screen during the tutorial - used by the tutorial
        /// </summary>
        protected override bool BlockCloseDuringTutorial
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the resources necessary for this screen.
        /// </summary>
        public override void Load()
        {
            HUD hudScreen = Service.Get<ScreenManager>().GetScreen<HUD>();

            if (hudScreen != null)
            {
                hudScreen.PlayHideAnimation();
            }

            this.OnModalResult += (object result, object cookie) =>
            {
                if (hudScreen != null)
                {
                    hudScreen.PlayShowAnimation();
                }
            };

            base.Load();
        }

        /// <summary>
        /// Raises the loaded screen event.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            this.AllowClose = false;
            this.nextButton = this.GetElement<Button>(NEXT_BUTTON);
            this.nextButton.onClick.AddListener(this.ShowNextDialog);
            this.backButton = this.GetElement<Button>(BACK_BUTTON);
            this.backButton.onClick.AddListener(this.ShowPreviousDialog);
            this.nextArrow = this.GetElement<Image>(NEXT_ARROW);
            this.backArrow = this.GetElement<Image>(BACK_ARROW);
            this.closeIcon = this.GetElement<Image>(CLOSE_ICON);

            this.mainText = this.GetElement<Text>(MAIN_TEXT);
            this.mainText.text = string.Empty;
            this.characterOneName = this.GetElement<Text>(CHARACTER_ONE_NAME);
            this.characterTwoName = this.GetElement<Text>(CHARACTER_TWO_NAME);
            this.activeLeftSpeaker = this.GetElement<Image>(CHARACTER_ONE);
            this.activeRightSpeaker = this.GetElement<Image>(CHARACTER_TWO);
            this.activeLeftSpeaker.gameObject.SetActive(false);
            this.activeRightSpeaker.gameObject.SetActive(false);

            // preload all the images for both character slots so they can be ready to load into the active spot when they're needed
            List<ConversationCharacterItem> actorNames = new List<ConversationCharacterItem>();

            if (this.conversationItem != null)
            {
                for (int i = 0; i < this.conversationItem.Characters.Length; i++)
                {
                    if (!actorNames.Contains(this.conversationItem.Characters[i]))
                    {
                        actorNames.Add(this.conversationItem.Characters[i]);
                    }
                }
            }

            // With no characters there is nothing to wait for, so the screen is treated as loaded
            // at once; otherwise the last sprite callback (or skipped entry) sets this flag.
            this.charactersLoaded = actorNames.Count <= 0;

            // Since textures are loaded asynchronously, we need to wait until the last one is loaded before we can start using the screen.
            int loadCount = actorNames.Count;

            // loop through character items and load the actor textures for both the left and right slot.
            for (int i = 0; i < actorNames.Count; i++)
            {
                string textureName = actorNames[i].Texture.Trim();

                if (string.IsNullOrEmpty(textureName))
                {
                    Log.Error("Missing dialog character texture {0} for {1}", i, this.conversationUid);
                    loadCount--;
                    // A blank texture still counts toward the pending total, so one missing
                    // texture cannot stop the screen from starting. If every entry is blank, the
                    // count reaches zero here and the screen starts without any sprite.
                    if (loadCount <= 0)
                    {
                        this.charactersLoaded = true;
                        this.TryStart();
                    }
                    continue;
                }

                string characterItemUid = actorNames[i].Uid;
                string assetName = "UI/Textures/dialogue_character/" + actorNames[i].Texture;
                // Only the first distinct character goes into the left image; every later one is
                // assigned to the right image in turn, so with three or more characters the right
                // image ends up showing whichever sprite finished loading last.
                Image targetImage = i == 0 ? this.activeLeftSpeaker : this.activeRightSpeaker;

                Service.Get<SpriteManager>().LoadSprite(assetName, (Sprite sprite) =>
                {
                    // Callbacks may come back in any order; the count falls by one each time, and
                    // the callback that brings it to zero starts the screen.
                    loadCount--;
                    
                    if (targetImage != null)
                    {
                        SpriteManager.AssignSpriteToImage(targetImage, sprite, true);
                    }

                    // Add throws on a duplicate key, so two distinct character items that share a
                    // Uid would fail here. Close later unloads each stored asset path exactly
                    // once.
                    this.actors.Add(characterItemUid, Tuple.Create<Sprite, string>(sprite, assetName));

                    if (loadCount <= 0)
                    {
                        this.charactersLoaded = true;
                        this.TryStart();
                    }
                });
            }

            GameObject leftTransitionObject = this.GetElement(CHARACTER_ONE_TRANSITION_ANIMATOR);
            this.leftTransitionAnimator = leftTransitionObject.GetComponent<Animator>();
            GameObject rightTransitionObject = this.GetElement(CHARACTER_TWO_TRANSITION_ANIMATOR);
            this.rightTransitionAnimator = rightTransitionObject.GetComponent<Animator>();
            
            // notify that the screen has been loaded
            this.screenLoaded = true;
            // TryStart is called from two places because either the sprite loads or the screen
            // setup may finish last. The dialog starts only once both flags are set, and that can
            // happen inside this method when every texture is blank or every sprite loads at once.
            this.TryStart();

            // Play the "#09 Div Open" sound when the screen opens.
            this.audioManager = Service.Get<AudioManager>();
            if (this.audioManager != null)
            {
                this.audioManager.PlaySound("UI/Text/Enter", string.Empty);
            }
        }

        /// <summary>
        /// Tries to start the non-image related portions of the screen.
        /// </summary>
        private void TryStart()
        {
            if (this.screenLoaded && this.charactersLoaded)
            {
                // The conversation always starts at its first line, even if the start runs again.
                this.scriptIndex = 0;
                this.SetInitialStage();
                this.UpdateDialog();
            }
        }

        /// <summary>
        /// Close the screen
        /// </summary>
        /// <param name="modalResult">Modal result.</param>
        public override void Close(object modalResult)
        {
            foreach (var pair in this.actors)
            {
                // Every sprite loaded by this screen is released by the asset path it was loaded
                // with, which is stored as Item2 for that reason.
                Service.Get<SpriteManager>().UnloadSprite(pair.Value.Item2);
            }

            this.actors.Clear();

            // Listeners are removed before the base close, so a late click cannot move the index
            // on a closed screen.
            this.nextButton.onClick.RemoveAllListeners();
            this.backButton.onClick.RemoveAllListeners();

            base.Close(modalResult);

            // Play "#10 Div Close" sound as the screen closes.
            if (this.audioManager != null)
            {
                this.audioManager.PlaySound("UI/Text/Leave", string.Empty);
            }
        }

        /// <summary>
        /// Sets the initial stage of the screen
        /// </summary>
        private void SetInitialStage()
        {
            Sprite tempLeftTexture = null;
            Sprite tempRightTexture = null;

            if (this.conversationItem != null && this.actors != null)
            {
                // Each side starts with the portrait of the first character who speaks in that
                // slot, so both sides show a portrait before either of them speaks.
                int tempLeftIndex = this.conversationItem.GetFirstIndexForSlot(ConversationItem.Slot.Left);
                int tempRightIndex = this.conversationItem.GetFirstIndexForSlot(ConversationItem.Slot.Right);
                string tempLeftCharacter = this.conversationItem.GetCharacter(tempLeftIndex);
                string tempRightCharacter = this.conversationItem.GetCharacter(tempRightIndex);

                // Characters whose texture was missing are never put in the dictionary; their slot
                // keeps a null sprite and SetInitialSpeaker hides it.
                if (this.actors.ContainsKey(tempLeftCharacter))
                {
                    tempLeftTexture = this.actors[tempLeftCharacter].Item1;
                }

                if (this.actors.ContainsKey(tempRightCharacter))
                {
                    tempRightTexture = this.actors[tempRightCharacter].Item1;
                }
            }

            // ensure that both are active, then they'll be deactivated as necessary once the conversation loads
            if (this.charactersLoaded)
            {
                if (this.activeLeftSpeaker != null && this.activeLeftSpeaker.gameObject != null)
                {
                    this.activeLeftSpeaker.gameObject.SetActive(true);
                }

                if (this.activeRightSpeaker != null && this.activeRightSpeaker.gameObject != null)
                {
                    this.activeRightSpeaker.gameObject.SetActive(true);
                }
            }

            this.SetInitialSpeaker(this.activeLeftSpeaker, tempLeftTexture);
            this.SetInitialSpeaker(this.activeRightSpeaker, tempRightTexture);
        }

        /// <summary>
        /// Increments the index of the script by one and calls UpdateDialog
        /// </summary>
        private void ShowNextDialog()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", "#11 Button Click ShowNextDialog");
            // No upper bound is checked here, because the next button is hidden once IsDone
            // reports the following index, so the index cannot go beyond the last line through the
            // button.
            this.scriptIndex += 1;
            this.UpdateDialog();
        }

        /// <summary>
        /// Decrements the index of the script by one and calls UpdateDialog
        /// </summary>
        private void ShowPreviousDialog()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", "#11 Button Click - ShowPreviousDialog");
            this.scriptIndex -= 1;

            // The back button is hidden at index 0, but the clamp still keeps the index from going
            // below zero.
            if (this.scriptIndex < 0)
            {
                this.scriptIndex = 0;
            }

            this.UpdateDialog();            
        }

        /// <summary>
        /// Updates the dialog.
        /// </summary>
        private void UpdateDialog()
        {
            if (this.conversationItem != null)
            {
                this.mainText.text = this.conversationItem.GetDialog(this.scriptIndex);

                switch (this.conversationItem.GetSlot(this.scriptIndex))
                {
                    case ConversationItem.Slot.Left:
                        Tuple<Sprite, string> leftActor;
                        // If the character has no stored sprite, TryGetValue leaves the tuple null
                        // and a null sprite is passed on instead.
                        this.actors.TryGetValue(this.conversationItem.GetCharacter(this.scriptIndex), out leftActor);
                        this.SetActiveSpeaker(this.activeLeftSpeaker, leftActor != null ? leftActor.Item1 : null, this.characterOneName, this.conversationItem.GetName(this.scriptIndex), this.leftTransitionAnimator);
                        this.SetInactiveSpeaker(this.characterTwoName, this.rightTransitionAnimator);
                        break;
                    case ConversationItem.Slot.Right:
                        Tuple<Sprite, string> rightActor;
                        this.actors.TryGetValue(this.conversationItem.GetCharacter(this.scriptIndex), out rightActor);
                        this.SetActiveSpeaker(this.activeRightSpeaker, rightActor != null ? rightActor.Item1 : null, this.characterTwoName, this.conversationItem.GetName(this.scriptIndex), this.rightTransitionAnimator);
                        this.SetInactiveSpeaker(this.characterOneName, this.leftTransitionAnimator);
                        break;
                }                
            }

            // Back is hidden on the first line and Next on the last one. Between them both buttons
            // show, so the player can only step one line at a time.
            if (this.scriptIndex == 0)
            {
                this.backButton.gameObject.SetActive(false);
                this.backArrow.gameObject.SetActive(false);
            }
            else 
            {
                this.backButton.gameObject.SetActive(true);
                this.backArrow.gameObject.SetActive(true);   
            }

            // The screen can only close once the following index is done, that is on the last
            // line. With no conversation data it can be closed at once.
            if (this.conversationItem == null || this.conversationItem.IsDone(this.scriptIndex + 1))
            {
                this.nextButton.gameObject.SetActive(false);
                this.nextArrow.gameObject.SetActive(false);
                this.closeIcon.gameObject.SetActive(true);
                this.AllowClose = true;
            }
            else
            {
                this.nextButton.gameObject.SetActive(true);
                this.nextArrow.gameObject.SetActive(true);
                this.closeIcon.gameObject.SetActive(false);
                // Stepping back from the last line takes away permission to close the screen
                // again.
                this.AllowClose = false;
            }
        }

        /// <summary>
        /// With no sprite, the slot is hidden instead of keeping the image it already had.
        /// </summary>
        private void SetInitialSpeaker(Image speaker, Sprite actorTexture)
        {
            if (speaker != null)
            {
                // Always update the texture if we have one
                if (actorTexture != null)
                {
                    speaker.sprite = actorTexture;
                }
                else if (speaker.gameObject != null)
                {
                    speaker.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Used to set an update the active speaker
        /// </summary>
        /// <param name="activeSpeaker">The "active" speaker reference</param>
        /// <param name="actorTexture">The character texture that needs to be assigned to the active speaker</param>
        /// <param name="activeName">The active name reference</param>
        /// <param name="actorName">The character name that needs to be assigned to the active name</param>
        /// <param name="transitionAnimator">The animator used to manage the transition visuals of this active speaker</param>
        private void SetActiveSpeaker(Image activeSpeaker, Sprite actorTexture, Text activeName, string actorName, Animator transitionAnimator)
        {
            // First grab a reference to the GameEvents from the service in case it's needed.
            GameEvents gameEvents = Service.Get<GameEvents>();

            // Without the event service the speaker is not updated at all, not even the name text.
            if (gameEvents == null)
            {
                return;
            }

            // Next we need to look at transition so we can determine whether we need to perform a transition or not
            if (activeSpeaker.sprite != actorTexture)
            {
                ConversationItem.Transition transition = this.conversationItem.GetTransition(this.scriptIndex);

                // check to see if we need a transition
                if (transition > ConversationItem.Transition.None)
                {
                    // Only one delayed swap may be pending. Stepping quickly stops the earlier
                    // one, so an older swap cannot overwrite the newer speaker when it finishes.
                    if (this.activeSpeakerTransitionEvent != null)
                    {
                        gameEvents.StopTimedEvent(this.activeSpeakerTransitionEvent);
                    }

                    // A transition is necessary - so set the transition integer
                    transitionAnimator.SetInteger(this.characterTransitionIntegerName, (int)transition);

                    switch (transition)
                    {
                        case ConversationItem.Transition.Slide:
                            this.activeSpeakerTransitionEvent = gameEvents.StartTimedEvent(
                                this.GetSlideTransitionClipTime(),
                                () =>
                                {
                                    this.ActiveSpeakerSetupHelper(activeSpeaker, actorTexture, activeName, actorName, transitionAnimator);
                                    this.activeSpeakerTransitionEvent = null;
                                });
                            break;
                        case ConversationItem.Transition.Alpha:
                            this.activeSpeakerTransitionEvent = gameEvents.StartTimedEvent(
                                this.GetAlphaTransitionClipTime(),
                                () =>
                                {
                                    this.ActiveSpeakerSetupHelper(activeSpeaker, actorTexture, activeName, actorName, transitionAnimator);
                                    this.activeSpeakerTransitionEvent = null;
                                });
                            break;
                    }

                    // A transition value above None that matches neither case still returns here,
                    // so the speaker is never updated for that line.
                    return;
                }
            }

            // No transition is necessary - so just update it manually.
            this.ActiveSpeakerSetupHelper(activeSpeaker, actorTexture, activeName, actorName, transitionAnimator);
        }

        /// <summary>
        /// Helper function for cleanly updating the visuals of the current speaker and resetting any transition-related things.
        /// </summary>
        /// <param name="activeSpeaker">The "active" speaker reference</param>
        /// <param name="actorTexture">The character texture that needs to be assigned to the active speaker</param>
        /// <param name="activeName">The active name reference</param>
        /// <param name="actorName">The character name that needs to be assigned to the active name</param>
        /// <param name="transitionAnimator">The animator used to manage the transition visuals of this active speaker</param>
        private void ActiveSpeakerSetupHelper(Image activeSpeaker, Sprite actorTexture, Text activeName, string actorName, Animator transitionAnimator)
        {
            if (transitionAnimator != null)
            {
                // Resetting to 0 ends the transition state, so the same transition can play again
                // the next time it is set.
                transitionAnimator.SetInteger(this.characterTransitionIntegerName, 0);
            }

            // first update the texture
            if (actorTexture != null && activeSpeaker != null)
            {
                activeSpeaker.sprite = actorTexture;
            }

            // next we need to update the text
            if (activeName != null)
            {
                activeName.text = actorName;
                
                if (activeName.gameObject != null)
                {
                    activeName.gameObject.SetActive(true);
                }
            }
        }

        private void SetInactiveSpeaker(Text inactiveName, Animator transitionAnimator)
        {
            inactiveName.gameObject.SetActive(false);
            // The value 3 is written straight into the same transition parameter for the side that
            // is not speaking.
            transitionAnimator.SetInteger(this.characterTransitionIntegerName, 3);
        }

        /// <summary>
        /// Gets the amount of time taken to play the slide transition clip.
        /// </summary>
        /// <returns>The amount of time taken to play the slide transition clip.</returns>
        private float GetSlideTransitionClipTime()
        {
            // Both clip lengths are read from the right animator, even when the left side is
            // changing; this assumes both sides use clips of the same length.
            return Utilities.GetAnimationClipLength(this.rightTransitionAnimator, this.slideTransitionClipName);
        }

        /// <summary>
        /// Gets the amount of time taken to play the alpha transition clip.
        /// </summary>
        /// <returns>The amount of time taken to play the alpha transition clip.</returns>
        private float GetAlphaTransitionClipTime()
        {
            return Utilities.GetAnimationClipLength(this.rightTransitionAnimator, this.alphaTransitionClipName);
        }
    }
}
