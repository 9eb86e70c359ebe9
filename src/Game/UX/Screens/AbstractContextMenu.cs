/*
 * Builds a world-anchored context menu around a draggable resource icon. Its cost comes from the
 * first non-empty entry of a cost list, which the constructor parses once into an amount and a
 * GameItem. The owner container decides whether the menu loads at all. When the prefab arrives,
 * OnScreenLoaded looks up the UI elements and fills the icon and a current/needed amount label. It
 * then routes the drag item's start, move and release callbacks to virtual handlers that
 * subclasses override. Close runs its base logic once per load, guarded by a flag that
 * OnScreenLoaded resets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Inputs;
using Princess.Game.Player;
using Princess.Game.UX.Elements;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.World;

namespace Princess.Game.UX.Screens
{
    public abstract class AbstractContextMenu : WorldScreen
    {
        public const string DRAG_ITEM = "drag_item";
        private const string RESOURCE_ICON = "resource_icon";
        private const string ARROW_ICON = "arrow_icon";
        private const string TARGET_ICON = "target_icon";
        private const string AMOUNT_TEXT = "amount_text";
        private const string NAME_TEXT = "name_text";
        private const string BACKGROUND = "bg";
        private const string COLLECT_TARGET = "collect_target";
        private const string HOTSPOT = "hotspot";
        protected const string TARGET = "target";

        // UI Elements

        private UXDragDropItem dragItem;
        protected Image resourceIcon;
        protected Image targetIcon;
        protected Image collectTargetContainer;
        protected Image backgroundImage;
        protected Image hotspotImage;
        protected Image targetContainer;
        protected Image arrowIcon;
        protected Text amountText;
        protected Text nameText;
        private bool showTargetIcon;
        /// <summary>
        /// Captured from the icon's local position when the elements load, so subclasses can send
        /// the icon back there after a drag.
        /// </summary>
        protected Vector3 originalResourceLocation;
        protected IEnumerable<string> cost;
        private bool closed;
        /// <summary>
        /// Copied into the name text only during LoadUIElements, so it must be set before the
        /// screen finishes loading to appear.
        /// </summary>
        public string Title;
        protected IContextMenuContainer owner;
        private GameItem costGameItem;
        /// <summary>
        /// Stays zero when no usable cost string exists, since only ParseReward assigns it.
        /// </summary>
        protected int costAmount;
        

        public AbstractContextMenu(IContextMenuContainer owner, string preFabPath, IEnumerable<string> costList, bool showTargetIcon)
            : base(preFabPath, owner.Transform, true)
        {
            this.owner = owner;
            this.cost = costList;
            this.showTargetIcon = showTargetIcon;
            LoadCostVariables();
        }
        /// <summary>
        /// Takes only the first non-empty cost string: empty entries are skipped and the loop
        /// breaks after one parse. The lookup is cast with as, so an item that is not a GameItem
        /// leaves costGameItem null, which LoadResourceTexture treats as no cost.
        /// </summary>
        private void LoadCostVariables()
        {
            if (cost == null)
            {
                return;
            }
            // Only using the first item in costs.
            foreach (string costString in cost)
            {
                if (string.IsNullOrEmpty(costString))
                    continue;
                string costType;
                GameData.ScalarOperation operation;
                GameData.ParseReward(costString, out costAmount, out costType, out operation);

                costGameItem = Service.Get<GameData>().GetItem(costType) as GameItem;
                break;
            }
        }
        protected override void OnScreenLoaded()
        {
            // Elements must be looked up first, because LoadResourceTexture writes to the icon and
            // amount text and SetDragItemCallbacks needs the drag item.
            LoadUIElements();
            LoadResourceTexture();
            SetDragItemCallbacks();
            // Resetting the flag lets Close run again after the screen is loaded anew.
            closed = false;
            base.OnScreenLoaded();
        }

        private void LoadUIElements()
        {
            resourceIcon = GetElement<Image>(RESOURCE_ICON);
            originalResourceLocation = resourceIcon.transform.localPosition;
            dragItem = GetElement<UXDragDropItem>(DRAG_ITEM);
            arrowIcon = GetElement<Image>(ARROW_ICON);
            targetIcon = GetElement<Image>(TARGET_ICON);
            // Hides the target icon with alpha 0 instead of deactivating it, so the object stays
            // active in the hierarchy.
            targetIcon.GetComponent<Image>().color = new Color(1, 1, 1, (showTargetIcon ? 1 : 0));
            targetContainer = GetElement<Image>(TARGET);
            amountText = GetElement<Text>(AMOUNT_TEXT);
            nameText=GetElement<Text>(NAME_TEXT);
            if(nameText!=null)
                nameText.text=Title;
            backgroundImage = GetElement<Image>(BACKGROUND);
            collectTargetContainer = GetElement<Image>(COLLECT_TARGET);
            hotspotImage = GetElement<Image>(HOTSPOT);
        }

        private void SetDragItemCallbacks()
        {
            // The virtual handlers are bound here, so subclass overrides receive the drag events.
            dragItem.OnDragRelease = OnDragRelease;
            dragItem.OnDragMove = OnDragMove;
            dragItem.OnDragStart = OnDragStart;
        }

        public virtual bool OnDragRelease(UXDragDropItem uxDropItem, GameObject surface)
        {
            // By default any release, wherever it lands, closes the menu with a true result.
            Close(true);
            return false;
        }

        public virtual bool OnDragMove(UXDragDropItem uxDropItem, PointerEventData eventData)
        {
            return true;
        }
        public virtual bool OnDragStart(UXDragDropItem uxDropItem)
        {
            return true;
        }

        public override void Load()
        {
            // The owner decides whether this menu may show; when it refuses, the prefab is never
            // loaded.
            if(owner.ShowContextMenu(this))
                base.Load();
        }
        public override void Close(object resultModal)
        {
            if (!closed)
            {
                // Set before the base call so a second Close during the same load, such as a
                // release followed by another close request, does nothing.
                closed = true;
                base.Close(resultModal);
            }
        }
        #region Resource Texture

        public virtual void LoadResourceTexture()
        {
            // Both are hidden first, so a menu without a usable cost shows neither.
            resourceIcon.gameObject.SetActive(false);
            amountText.gameObject.SetActive(false);
            if (cost == null || this.costGameItem == null)
            {
                Log.Warning("No cost assigned to context menu!");
                return;
            }

            LoadIcon(resourceIcon, "UI/Textures/Icons/" + costGameItem.Icon);

            int currentAmount = Service.Get<PlayerData>().GetScalar(costGameItem.Uid);
            // N0 adds group separators and no decimals, so 1500 owned against a cost of 200 reads
            // 1,500/200 in a culture that groups with commas.
            amountText.text = string.Format("{0:N0}/{1:N0}", currentAmount, costAmount);
            amountText.color = GetAmountLabelColor(currentAmount, costAmount);
            SetAmountTextActive();
        }

        /// <summary>
        /// Refreshes only the text; the color keeps whatever LoadResourceTexture chose.
        /// </summary>
        protected void UpdateAmountText()
        {
            if (costGameItem != null && amountText != null)
            {
                int currentAmount = Service.Get<PlayerData>().GetScalar(costGameItem.Uid);
                amountText.text = string.Format("{0:N0}/{1:N0}", currentAmount, costAmount);
            }
        }

        public void SetAmountTextActive()
        {
            if (costGameItem == null)
                return;

            // Items tagged @UNLIMITED get no amount label at all.
            if (costGameItem.HasTag("@UNLIMITED"))
            {
                amountText.gameObject.SetActive(false);
            }
            else
            {
                amountText.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Example: 150 owned against 200 needed gives the invalid color, while 200 or more gives
        /// the valid color. Without a UXSettings service the label falls back to black.
        /// </summary>
        private Color GetAmountLabelColor(int currentAmount, int amountNeeded)
        {
            UXSettings uxSettings = Service.Get<UXSettings>();
            if (uxSettings==null)
                return Color.black;
            if (currentAmount >= amountNeeded)
            {
                return uxSettings.ValidTextColor;
            }
            return uxSettings.InvalidTextColor;
        }
        #endregion
    }
}
