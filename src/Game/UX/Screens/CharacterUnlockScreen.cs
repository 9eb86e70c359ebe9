/*
 * Drives a window-layer screen where the player spends an unlock item's scaled cost to unlock a
 * character, then plays a completion animation before the unlock is finalized. Load hides the HUD
 * and registers a close handler that may show it again. OnScreenLoaded aims the camera, fills in
 * the text, and gives the cost to a resource drag grid whose action is UnlockCharacter.
 * UnlockCharacter swaps the lock view for the completion view and plays an animation. The exit
 * callback of that animation, wired in SetupAnimators, calls CompleteUnlock, which closes the
 * screen through the character's unlock callback.
 */
using Princess.Data;
using Princess.Game.Npc;
using Princess.Game.Player;
using Princess.Game.UX.Screens;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.UX.Shop;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.World;
using Princess.Game.Data;
using Princess.Game.World;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    public class CharacterUnlockScreen : ClosableScreen
    {
        /// <summary>
        /// The constants from TITLE_TEXT to CHARACTER_IP_ICON are element names looked up in the
        /// prefab; UNLOCK_DESC_UID is a key read through StringData.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/character_unlock/ui_character_unlock";
        private const string TITLE_TEXT = "title_text";
        private const string CHARACTER_EXPLANATION_TEXT = "character_text";
        private const string UNLOCK_COMPLETE_ANIMATOR = "unlockCompleteAnimator";
        private const string UNLOCK_COMPLETE_DESCRIPTION = "unlock_desc_text";
        private const string UNLOCK_COMPLETE_CHARACTER_NAME = "unlock_character_name_text";
        private const string UNLOCK_COMPLETE_CHARACTER_IMAGE = "3dCharacter";
        private const string UNLOCK_IP_ICON = "ip_icon";
        private const string LOCK_CONTAINER = "lockContainer";
        private const string UNLOCK_CAMERA_TARGET = "cameraTarget2";
        private const string UNLOCK_TITLE_UID = "character_unlock_screen_unlock_title";
        private const string UNLOCK_DESC_UID = "character_unlock_screen_unlock_desc";
        private const string CHARACTER_NAME_BG_IP = "character_name_bg_ip";
        private const string CHARACTER_IP_ICON = "character_ip_icon";

        private ScreenHelpers.ResourceDragGrid<CharacterUnlockScreen> resourceDragGrid;
        private Entity owner;
        private CharacterItem.Instance character;
        private CharacterUnlockItem.Instance characterUnlockItem;
        private Animator unlockCompleteAnimator;
        /// <summary>
        /// True when the prefab contains the 3D character element; only then does the completion
        /// view load a portrait and an IP icon.
        /// </summary>
        private bool isUpdatedVersion;
        /// <summary>
        /// Stopped and set back to null both in UnlockCharacter and in PlayBannerUnlockSound, so a
        /// pending banner event cannot run once the completion view is shown.
        /// </summary>
        private TimedEvent showBannerEvent;

        /// <summary>
        /// The owner may be null, in which case the camera is never moved; a null
        /// characterUnlockItem makes CanUnlock return false.
        /// </summary>
        public CharacterUnlockScreen(Entity owner, CharacterItem.Instance character, CharacterUnlockItem.Instance characterUnlockItem) 
            : base(PREFAB_PATH, true)
        {
            this.owner = owner;
            this.character = character;
            this.characterUnlockItem = characterUnlockItem;
        }

        protected override DepthLayer Layer
        {
            get
            {
                return DepthLayer.WINDOW;
            }
        }

        public override string ScreenTypeName
        {
            get
            {
                return "CharacterUnlockScreen";
            }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get { return UX.ScreenQueueOrder.CHARACTER_UNLOCK_SCREEN; }
        }

        public override void Load()
        {
            HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            if (hud != null)
            {
                hud.PlayHideAnimation();
            }

            // When the screen closes, the HUD plays its show animation again, unless a visible
            // MarketplaceScreen exists or PrepareHudForShowMe has cleared shouldShowHudOnClose.
            this.OnModalResult += new OnScreenModalResult((object result, object cookie) =>
                {
                    ScreenManager screenManager = Service.Get<ScreenManager>();
                    if (screenManager != null)
                    {
                        MarketplaceScreen marketplaceScreen = screenManager.GetScreen<MarketplaceScreen>();
                        if (marketplaceScreen != null && marketplaceScreen.Visible)
                        {
                            return;
                        }
                    }

                    if(hud != null && shouldShowHudOnClose)
                    {
                        hud.PlayShowAnimation();
                    }
            });

            base.Load();
        }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            // Support for version where we show the character 3d model when it is uncloked.
            isUpdatedVersion = FindUpdatedVersionComponents();

            // Set the camera to point at the character
            if (owner != null)
            {
                // The camera is moved only when an owner entity exists, and UnlockCharacter later
                // applies the same check.
                MoveCameraToInWorldCharacter(owner.EntityCenterWorld, CAMERA_TARGET, Constants.Camera.UI_CHARACTER_ZOOM_VALUE);
            }

            // SetupAnimators below takes GetElement's result as is, so the prefab must contain the
            // unlockCompleteAnimator element.
            Visible = true;
            SetupAnimators();

            if(character != null)
            {
                // Setup text
                Text title = GetElement<Text>(TITLE_TEXT);
                title.text = character.Item.Name;

                Text characterExplanationText = GetElement<Text>(CHARACTER_EXPLANATION_TEXT);
                characterExplanationText.text = character.Item.UnlockText;

                // The grid is prefixed "unlock_" and keyed to the character item's uid; it uses
                // CanUnlock as its gate and calls UnlockCharacter as its action.
                resourceDragGrid = new ScreenHelpers.ResourceDragGrid<CharacterUnlockScreen>("unlock_", this, () => CanUnlock(), character.Item.Uid, UnlockCharacter);

                resourceDragGrid.IncludeCharacterInShowMeGrid = false;
                // The scaled cost is loaded as the required items, the same value CanUnlock checks
                // against player data.
                resourceDragGrid.LoadRequiredItems(character.Uid, characterUnlockItem.ScaledCost);
            }

            // This runs even when character is null, because SetupCharacterNameBanner returns
            // early on its own.
            SetupCharacterNameBanner();
        }

        /// <summary>
        /// The found object is thrown away; only whether the 3D character element exists is kept,
        /// as the layout flag.
        /// </summary>
        private bool FindUpdatedVersionComponents()
        {
            GameObject charImage;
            if (TryGetElement(UNLOCK_COMPLETE_CHARACTER_IMAGE, out charImage))
            {
                return true;
            }

            return false;
        }

        private void SetupAnimators()
        {
            GameObject unlockAnimator = GetElement(UNLOCK_COMPLETE_ANIMATOR);
            unlockCompleteAnimator = unlockAnimator.GetComponent<Animator>();
            UIAnimationHelper uiAnimationHelper = unlockAnimator.GetComponent<UIAnimationHelper>();
            // CompleteUnlock runs from the helper's exit-animation callback rather than directly
            // from UnlockCharacter.
            uiAnimationHelper.exitAnimationCallback = () =>
            {
                CompleteUnlock();
            };
        }

        /// <summary>
        /// Returns false when player data or the unlock item is missing; otherwise returns true
        /// only if the player holds the full scaled cost.
        /// </summary>
        public bool CanUnlock()
        {
            if (Service.Get<PlayerData>() == null
                || characterUnlockItem == null)
                return false;

            return Service.Get<PlayerData>().Has(characterUnlockItem.ScaledCost);
        }

        public void UnlockCharacter()
        {
            // The button sound plays even when CanUnlock refuses the unlock just below.
            AudioUtils.PlaySound("UI/Button", string.Empty);

            if(!CanUnlock())
                return;

            if(unlockCompleteAnimator != null)
            {
                if (owner != null)
                {
                    // Moves the camera to the second target, which gives the completion view its
                    // own framing around the same owner position.
                    MoveCameraToInWorldCharacter(owner.EntityCenterWorld, UNLOCK_CAMERA_TARGET, Constants.Camera.UI_CHARACTER_ZOOM_VALUE);
                }

                StringData stringData = Service.Get<StringData>();

                // Hide the unlock container
                GameObject lockContainer = GetElement(LOCK_CONTAINER);
                lockContainer.SetActive(false);

                // Setup text
                Text title = GetElement<Text>(UNLOCK_COMPLETE_DESCRIPTION);
                title.text = stringData.GetString(UNLOCK_DESC_UID);

                Text characterExplanation = GetElement<Text>(UNLOCK_COMPLETE_CHARACTER_NAME);
                characterExplanation.text = character.Item.Name;

                // With the newer layout, the portrait path is built from the FullPortrait of the
                // character's default outfit.
                if (isUpdatedVersion)
                {
                    Image characterIcon = GetElement<Image>(UNLOCK_COMPLETE_CHARACTER_IMAGE);
                    if (characterIcon != null)
                    {
                        OutfitItem item = Service.Get<GameData>().GetItem<OutfitItem>(character.Item.DefaultOutfit);

                        LoadIcon(characterIcon, "UI/Textures/dialogue_character/" + item.FullPortrait, true);
                    }

                    SetupIpIconImage(UNLOCK_IP_ICON);
                }

                // Play unlock ended animation
                unlockCompleteAnimator.Play("unlockCompleteAnimation");
                // Any pending banner event is stopped before the unlock sound, so it cannot fire
                // over the completion animation.
                if (showBannerEvent != null)
                {
                    Service.Get<GameEvents>().StopTimedEvent(showBannerEvent);
                    showBannerEvent = null;
                }

                PlayBannerUnlockSound();
                // The character's home entity, when it has one, also plays "level_up" in the
                // world.
                if (character.HomeEntity != null)
                {
                    character.HomeEntity.Animator.Play("level_up");
                }
            }
            else
            {
                // Without an animator there is no exit callback, so the unlock has to be completed
                // here or it would never happen.
                Log.Warning("Missing animator for unlock complete!");
                
                // Missing animation, complete the unlock
                CompleteUnlock();
            }
        }

        private void PlayBannerUnlockSound()
        {
            AudioUtils.PlaySound("UI/Character/Unlock", string.Empty);
            if (showBannerEvent != null)
            {
                Service.Get<GameEvents>().StopTimedEvent(showBannerEvent);
                showBannerEvent = null;
            }
        }

        /// <summary>
        /// Each element is optional: the name background is tinted with the content group color,
        /// the IP icon is loaded, and the title font size is taken from UXSettings for the
        /// character's name.
        /// </summary>
        private void SetupCharacterNameBanner()
        {
            if (character == null)
            {
                return;
            }

            Image characterNameBg;
            if (TryGetElement(CHARACTER_NAME_BG_IP, out characterNameBg))
            {
                CharacterItem item = Service.Get<GameData>().GetItem<CharacterItem>(character.Uid);
                characterNameBg.color = item.ContentGroupColor;
            }
            SetupIpIconImage(CHARACTER_IP_ICON);

            Text unlockCompleteCharacterName;
            if (TryGetElement(TITLE_TEXT, out unlockCompleteCharacterName))
            {
                unlockCompleteCharacterName.fontSize = Service.Get<UXSettings>().GetFontSize(character.Item.Name);
            }
        }

        /// <summary>
        /// Loads the market icon of the character's content group into the named image, if the
        /// prefab has that image; used by both the banner and the completion view.
        /// </summary>
        private void SetupIpIconImage(string iconName)
        {
            Image ipIcon;
            if (TryGetElement(iconName, out ipIcon))
            {
                ContentGroupItem itemIp = Service.Get<GameData>().GetItem<ContentGroupItem>(character.Item.ContentGroup);
                LoadIcon(ipIcon, "UI/Textures/ipTabs/" + itemIp.MarketItemIcon, true);
            }
        }

        /// <summary>
        /// Close is passed as the unlock's callback, so the screen stays open until the character's
        /// unlock calls back.
        /// </summary>
        private void CompleteUnlock()
        {
            character.UnlockCharacter(characterUnlockItem, () =>
            {
                Close(true);
            });
        }

        /// <summary>
        /// Each close turns the GAME depth layer back on and clears updateTutorial before the base
        /// close runs.
        /// </summary>
        public override void Close(object modalResult)
        {
            Service.Get<ScreenManager>().SetLayerActive(DepthLayer.GAME, true);

            updateTutorial = false;
            base.Close(modalResult);
        }

        /// <summary>
        /// Clears shouldShowHudOnClose so the close handler registered in Load leaves the HUD
        /// hidden.
        /// </summary>
        public void PrepareHudForShowMe()
        {
            shouldShowHudOnClose = false;
        }
    }
}
