/*
 * Shows an XP bar anchored above a target entity in the world; the bar fills from an earlier XP
 * position to the new one, then levels up or hides, and closes itself. The constructor turns the
 * previous XP into a level and reads the character's total XP scalar. OnScreenLoaded loads the
 * elements, plays the show animation and starts a float tween on the slider. If the level went up,
 * the tween fills to 1, plays the level-up animation, adds one to the shown level and closes after
 * UI_LEVELUP_TIME. Otherwise it fills to currentLevelXp / xpToNextLevel, hides the bar and closes
 * after UI_HIDE_WAIT_TIME.
 */
using UnityEngine.UI;
using UnityEngine;
using Princess.Game.World;
using Princess.Data;
using System;
using Princess.Game;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Data.Stats;
using Princess.Game.Player;
using Princess.Game.Events;
using Princess.Utils;

namespace Princess.Game.UX.Screens
{
    public class CharacterXPBarScreen : WorldScreen
    {
        private const string PREFAB_PATH = "UI/Prefab/levelup/ui_character_level";

        enum ScreenState
        {
            SHOW,
            SHOW_WAIT,
            HIDE,
            HIDE_WAIT,
            LEVEL_UP,
            CLOSE
        }

        private const string XP_TEXT = "xp_text";
        private const string MAX_LEVEL_TEXT = "max_level_text";
        private const string XP_FILL = "Fill";
        private const string XP_SLIDER = "xp_slider";
        private const string XP_CONTAINER = "ui_character_level_container";
        /// <summary>
        /// Vertical world offset of the bar above the target, applied through WorldOffset in the
        /// constructor.
        /// </summary>
        private const int UI_OFFSET = 11;
        /// <summary>
        /// Durations passed to the slider tween and to the timed events that close the screen.
        /// </summary>
        private const float UI_TWEEN_TIME = 1.5f;
        private const float UI_LEVELUP_TIME = 3f;
        private const float UI_HIDE_WAIT_TIME = 2.5f;

        Slider xpBar;
        Text levelText;
        GameObject xpContainer;
        Animator xpAnimator;
        Image fillImage;

        int previousLevel;
        int currentLevel;
        int currentLevelXp;
        int previousLevelXp;
        int totalCharacterXp;
        int xpToNextLevel;
        bool leveledUp;
        float finalXPSliderValue;
        string characterUid;
        AudioManager audioManager;

		/// <summary>
		/// curLevel is the level after the gain. prevLevelXp is turned into a level, and leveledUp
		/// is set only when curLevel is above it; for example, a previous level of 3 with curLevel
		/// 4 sets it.
		/// </summary>
		public CharacterXPBarScreen(string characterUid, Entity target, int curLevel, int prevLevelXp, int curLevelXp, int xpToNextLevel) : base(PREFAB_PATH, target.SceneObject, true)
        {
            leveledUp = false;
            this.characterUid = characterUid;
            currentLevel = curLevel;
            currentLevelXp = curLevelXp;
            this.xpToNextLevel = xpToNextLevel;
            previousLevelXp = prevLevelXp;
            previousLevel = Service.Get<CharacterLevelUpData>().ExperienceToLevel(previousLevelXp);

            // Get the total XP and compute values for the slider
            PlayerData playerData = Service.Get<PlayerData>();
            // The total XP is read from the player scalar named by the character uid plus "_xp".
            totalCharacterXp = playerData.GetScalar(characterUid + "_xp", null);

            if (currentLevel > previousLevel)
            {
                leveledUp = true;
            }

            WorldOffset = new Vector3(0f, UI_OFFSET, 0f);
        }

        public override string ScreenTypeName
        {
            get
            {
                return "CharacterXPBarScreen";
            }
        }

        private void LoadUIElements()
        {
            // Halves the root's scale on each axis.
            root.transform.localScale /= 2;
            xpContainer = UnityUtils.FindGameObject(root, XP_CONTAINER);
            xpAnimator = xpContainer.GetComponent<Animator>();

            xpBar = GetElement<Slider>(XP_SLIDER);
            // For example, total 500, previous 300, current 150 and xpToNextLevel 200 give
            // |500-300-150|/200 = 0.25 as the start, while the final value below is 150/200 =
            // 0.75.
            xpBar.value = System.Math.Abs(totalCharacterXp - previousLevelXp - currentLevelXp) / (float) xpToNextLevel;
            finalXPSliderValue = currentLevelXp / (float)xpToNextLevel;


            // If the element is missing, this returns before the max-level label, the fill color
            // and audioManager are set up; LevelUpXPBar then skips its sound because audioManager
            // is null.
            if (!TryGetElement(XP_TEXT, out levelText) || levelText == null)
                return;

            // The previous level is shown first; the level-up tween later adds one to it.
            levelText.text = previousLevel.ToString();

            CharacterLevelUpData levelData = Service.Get<CharacterLevelUpData>();

            if (levelData == null)
                return;

            Text maxLevelText;
            if (TryGetElement(MAX_LEVEL_TEXT, out maxLevelText))
            {
                // The max-level label is active only when currentLevel has reached
                // CharacterLevelUpData's MaxLevel.
                if (currentLevel >= levelData.MaxLevel)
                {
                    maxLevelText.gameObject.SetActive(true);
                }
                else
                {
                    maxLevelText.gameObject.SetActive(false);
                }
            }

            if (TryGetElement(XP_FILL, out fillImage))
            {
                CharacterItem item = Service.Get<GameData>().GetItem<CharacterItem>(characterUid);
                fillImage.color = item.ContentGroupColor;
            }

            audioManager = Service.Get<AudioManager>();
        }

        private void ShowXPBar()
        {            
            xpAnimator.Play("show");
        }

        private void HideXPBar()
        {            
            xpAnimator.Play("hide");
        }

        private void LevelUpXPBar()
        {
            xpAnimator.Play("levelUp");

            if (audioManager != null)
            {
                audioManager.PlaySound("UI/QuestChainComplete", "");
            }
        }

        private void TweenXPBar()
        {
            // REALLY SIMPLE XP BAR.
            // Doesn't animate over leveling, just fills up the bar, levels up if it fills max.
            if(leveledUp)
            {
                // Only one level is added to the label, even if several were gained; for example,
                // previous 3 and current 5 displays 4.
                AwesomeTweenFloat.Create(xpBar.gameObject, 1f, UI_TWEEN_TIME, AwesomeTweenFloat.Method.EaseOut,
                    () => { return xpBar.value; },
                    (float val) => 
                    { 
                        xpBar.value = val;
                    },
                    () => { 
                        LevelUpXPBar();                                                
                        levelText.text = (++previousLevel).ToString();
                        Service.Get<GameEvents>().StartTimedEvent(UI_LEVELUP_TIME, () => { Close(false); });
                    }
                );
            }
            else
            {
                AwesomeTweenFloat.Create(xpBar.gameObject, finalXPSliderValue, UI_TWEEN_TIME, AwesomeTweenFloat.Method.EaseOut, 
                    () => { return xpBar.value; }, 
                    (float val) =>
                    {
                        xpBar.value = val;
                    },
                    () => 
                    {                        
                        HideXPBar();                        
                        // The hide animation starts right away, and the screen closes
                        // UI_HIDE_WAIT_TIME later.
                        Service.Get<GameEvents>().StartTimedEvent(UI_HIDE_WAIT_TIME, () => { Close(false); });
                    }
                );
            }            
        }

        /// <summary>
        /// Elements must be loaded first, because ShowXPBar and TweenXPBar use xpAnimator and
        /// xpBar; the base handler runs last.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            LoadUIElements();
            ShowXPBar();
            TweenXPBar();
            base.OnScreenLoaded();
        }
    }
}
