/*
 * Base for a screen-owned view of one grid entry. The constructors clone the grid's template under
 * elementId and can resolve the matching GameItem from game data by its uid. Subclasses use
 * helpers to load icons through the parent screen, play a tap-tip flip animation, and show or hide
 * a delayed tutorial arrow. Sub-elements are found by combining a name with elementId, the same id
 * used when cloning. The grid must have its template set before construction; otherwise
 * CloneTemplateItem logs an error and uxItem is null.
 */
using Princess.Game.Events;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;


namespace Princess.Game.UX.Elements
{
    public abstract class UXGridItem<TParentScreen> where TParentScreen: ScreenBase
    {
        #region Properties
        public GameItem Item { get; set; }
        public string elementId { get; protected set; }
        #endregion

        #region Constants
        protected const string TUTORIAL_ATTACH = "tutorial_attach";

        private const string TAPTIP_ANIMATOR_GROUP = "taptipAnimatorGroup";

        private const string FLIP_TO_TAPTIP = "flipToTaptip";
        private const string RETURN_FROM_TAPTIP = "returnFromTaptip";
        #endregion

        #region Vars
        protected UXGrid grid;
        protected TParentScreen screen;

        protected GameObject uxItem;
        
        protected Button taptipFlipButton;
        protected Button taptipReturnButton;

        protected Animator tapTipGroupAnimator;

        /// <summary>
        /// Set true while a tutorial arrow is requested; the delayed enable and HideTutorialArrow
        /// both check it.
        /// </summary>
        protected bool updateTutorial = false;
        protected bool showingTutorialArrow = false;
        #endregion

        #region Methods
        /// <summary>
        /// Base grid item.
        /// </summary>
        /// <param name="elementId">Element identifier.</param>
        /// <param name="owner">Owner.</param>
        /// <param name="screen">Screen.</param>
        public UXGridItem(string elementId, UXGrid owner, TParentScreen screen)
        {
            this.elementId = elementId;
            this.screen = screen;
            
            grid = owner;
            uxItem = grid.CloneTemplateItem(elementId);
        }

        public UXGridItem(string elementId, string itemUid, UXGrid owner, TParentScreen screen)
        {
            this.elementId = elementId;
            this.screen = screen;
            
            grid = owner;
            uxItem = grid.CloneTemplateItem(elementId);

            BaseItem item = null;
            // The lookup fills a BaseItem. The as-cast yields null when the item is missing or is
            // another item type.
            Service.Get<GameData>().TryGetItem(itemUid, out item);
            this.Item = item as GameItem;
            if (this.Item == null)
            {
                // Construction still succeeds, so subclasses must allow Item to be null.
                Log.Warning("Failed to get Item for UXGridItem: " + itemUid);
            }
        }

        /// <summary>
        /// Returns an empty string by default.
        /// </summary>
        protected virtual string tapTipId
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Builds the main elements.
        /// </summary>
        protected virtual void BuildMainElements()
        {
        }

        /// <summary>
        /// Gets the ux item game object.
        /// </summary>
        /// <value>The ux item.</value>
        public GameObject UXItem
        {
            get{ return uxItem; }
        }

        protected void LoadIcon(Image image, string assetName)
        {
            screen.LoadIcon(image, assetName, true);
        }

        /// <summary>
        /// Sets up the tap tip animator for tap tips.
        /// </summary>
        protected void SetupTapTipAnimator()
        {
            // Must run before the Animate methods. Without it, they still play the button sound
            // but no animation.
            var animatorRoot = grid.GetSubElement(elementId, TAPTIP_ANIMATOR_GROUP);

            if (animatorRoot != null)
            {
                tapTipGroupAnimator = animatorRoot.GetComponent<Animator>();
            }
        }

        protected void AnimateToTapTipState()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);

            if (tapTipGroupAnimator != null)
            {
                // Plays the animator state by name, so the controller needs states named by these
                // constants.
                tapTipGroupAnimator.Play(FLIP_TO_TAPTIP);
            }
        }

        protected void AnimateFromTapTipState()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);

            if (tapTipGroupAnimator != null)
            {
                tapTipGroupAnimator.Play(RETURN_FROM_TAPTIP);
            }
        }

        /// <summary>
        /// Call to show the tutorial arrow.
        /// </summary>
        public virtual void ShowTutorialArrow(GameObject shroudTarget = null)
        {
            var tutorialAttach = grid.GetSubElement(elementId, TUTORIAL_ATTACH);
            // The call does nothing, leaving both flags unchanged, when there is no attach point,
            // player or tutorial module.
            if (tutorialAttach != null)
            {
                GamePlayer player = Service.Get<GamePlayer>();
                if (player != null)
                {
                    TutorialModule module = player.GetModule<TutorialModule>();
                    if (module != null)
                    {
                        updateTutorial = true;
                        showingTutorialArrow = true;
                        // The arrow is enabled after 0.2 seconds. The flags are set at once, so a
                        // Hide call inside that window clears them and the delayed enable is skipped.
                        Service.Get<GameEvents>().StartTimedEvent(0.2f, () =>
                        {
                            if (!showingTutorialArrow)
                                return;
                            // The arrow is anchored at the attach point. The shroud targets the
                            // whole cloned item unless another target was passed.
                            module.EnableTutorialArrow(screen, tutorialAttach,
                                    shroudTarget == null ? uxItem : shroudTarget
                            );
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Call to hide the tutorial arrow.
        /// </summary>
        public virtual void HideTutorialArrow()
        {
            if (!showingTutorialArrow)
                return;

            GamePlayer player = Service.Get<GamePlayer>();
            // Returns before clearing the flags, so with no player or module the flags stay set.
            if (player == null)
                return;
            
            TutorialModule module = player.GetModule<TutorialModule>();
            if (module == null)
                return;
            
            updateTutorial = false;
            showingTutorialArrow = false;
            module.DisableTutorialArrow();
            module.DisableInputShroud();
        }
        #endregion
    }
}
