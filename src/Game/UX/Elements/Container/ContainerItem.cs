/*
 * Base class for one entry of an ItemContainer that can wrap a GameItem looked up from GameData by
 * uid, and that builds, shows and tears down the entry's cloned UI on demand. The layout calls
 * Load with a position index. Load asks the container to clone the template, lets the subclass
 * fill the clone in BuildMainElements, then parents and places it. Unload undoes those steps and
 * hands the clone back to the container. The container and the clone are held through the explicit
 * IContainerItem Grid and UXGameObject properties, which the container also writes. Icons and
 * UnityEvent listeners added through the helpers here are tracked so that Unload can release all
 * of them.
 */
using Fabric;
using Princess.Game.Asset;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Princess.Game.UX.Elements.Container
{
    /// <summary>
    /// Basic item manager
    /// - Handles the setup of individual instances of items listed in an IItemContainer
    /// </summary>
    public abstract class ContainerItem<TParentScreen> : IContainerItem, IComparable<IContainerItem> where TParentScreen : ScreenBase
    {
        // Unityeditor specific child gameobject names
        protected const string TUTORIAL_ATTACH = "tutorial_attach";
        /// <summary>
        /// Sub-element holding the tap-tip Animator, and the two animator states that
        /// AnimateToTapTipState and AnimateFromTapTipState play on it.
        /// </summary>
        private const string TAPTIP_ANIMATOR_GROUP = "taptipAnimatorGroup";
        private const string FLIP_TO_TAPTIP = "flipToTaptip";
        private const string RETURN_FROM_TAPTIP = "returnFromTaptip";

        /// <summary>
        /// Screen used for icon loading and as the owner passed when enabling the tutorial arrow.
        /// </summary>
        protected TParentScreen screen;

        protected Button taptipFlipButton;
        protected Button taptipReturnButton;
        protected Animator tapTipGroupAnimator;

        protected Image mainIcon;
        protected bool updateTutorial;

        /// <summary>
        /// True only between a successful Load and the next Unload; Destroy checks it through
        /// Loaded.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Created on the first LoadIcon; counts each asset name this item has requested from the
        /// screen.
        /// </summary>
        private ReferenceCounter<string> loadedIcons;
        /// <summary>
        /// Holds the events, not the callbacks, that AddListener attached to, so RemoveAllListeners
        /// can clear them on Unload.
        /// </summary>
        private List<UnityEventBase> eventListeners;

        /// <summary>
        /// Called by Load after the clone is active and before it is positioned; subclasses find
        /// their sub-elements through Container using elementId.
        /// </summary>
        protected abstract void BuildMainElements();

        /// <summary>
        /// Create a non data-based grid item.
        /// </summary>
        /// <param name="elementId"></param>
        /// <param name="owner"></param>
        /// <param name="screen"></param>
        public ContainerItem(string elementId, ItemContainer owner, TParentScreen screen)
            : base()
        {
            // No item data is looked up here, so Item stays null unless it is set later.
            this.elementId = elementId;
            this.screen = screen;
            Container = owner;
        }

        /// <summary>
        /// Pass an owner and item uid to create an instance.
        /// </summary>
        /// <param name="elementId"></param>
        /// <param name="itemUid"></param>
        /// <param name="owner"></param>
        /// <param name="screen"></param>
        public ContainerItem(string elementId, string itemUid, ItemContainer owner, TParentScreen screen)
            : base()
        {
            this.elementId = elementId;
            this.screen = screen;
            Container = owner;

            BaseItem baseItem = null;
            // If the uid is unknown, or the found item is not a GameItem, Item ends up null and
            // only a warning is logged.
            Service.Get<GameData>().TryGetItem(itemUid, out baseItem);
            Item = baseItem as GameItem;

            if (Item == null)
            {
                Log.Warning("Failed to get Item for UXGridItem: " + itemUid);
            }
        }

        /// <summary>
        /// Backing storage for Container and uxItem. ItemContainer.CloneItem and
        /// ReleaseItemTemplate write UXGameObject directly through the interface.
        /// </summary>
        ItemContainer IContainerItem.Grid { get; set; }
        GameObject IContainerItem.UXGameObject { get; set; }

        /// <summary>
        /// The container calls this on RemoveItem and Clear; an item that is not loaded has nothing
        /// to release, so nothing happens.
        /// </summary>
        void IContainerItem.Destroy()
        {
            if(Loaded)
            {
                Unload();
            }
        }

        public GameItem Item { get; set; }
        public string elementId { get; protected set; }
        /// <summary>
        /// Defaults to empty; subclasses override it to supply their own id.
        /// </summary>
        protected virtual string tapTipId { get { return string.Empty; } }

        /// <summary>
        /// The field is found by combining textElementName with elementId; a missing element is
        /// silently skipped.
        /// </summary>
        protected void SetTextElement(string textElementName, string titleText)
        {
            Text titleTextField = Container.GetSubElement<Text>(elementId, textElementName);
            if (titleTextField != null)
            {
                titleTextField.text = titleText;
            }
        }

        /// <summary>
        /// Goes through AddListener so the click handler is cleared again on Unload; a missing
        /// button is skipped.
        /// </summary>
        protected void SetButtonListener(string buttonElementName, UnityAction OnButtonClicked)
        {
            Button buttonField = Container.GetSubElement<Button>(elementId, buttonElementName);
            if (buttonField != null)
            {
                AddListener(buttonField.onClick, OnButtonClicked);
            }
        }

        /// <summary>
        /// Needs Item to be non-null. A missing icon name is only logged, and the load is still
        /// requested with iconPath followed by the empty name. The found image is kept in mainIcon.
        /// </summary>
        protected void SetIcon(string iconElementName, string iconPath)
        {
            mainIcon = Container.GetSubElement<Image>(elementId, iconElementName);
            if (mainIcon != null)
            {
                if (string.IsNullOrEmpty(Item.Icon))
                {
                    Log.Error("{0} does not have an icon specified", Item.Uid);
                }
                LoadIcon(mainIcon, iconPath + Item.Icon);
            }
        }

        /// <summary>
        /// Shows the content group's market icon when the item has a group with one; in every other
        /// case the image object is deactivated.
        /// </summary>
        protected virtual void SetContentGroupIcon(string subElementName)
        {
            Image image = Container.GetSubElement<Image>(elementId, subElementName);

            if(!string.IsNullOrEmpty(Item.ContentGroup))
            {
                ContentGroupItem group = Service.Get<GameData>().GetItem<ContentGroupItem>(Item.ContentGroup);
                if(group != null && !string.IsNullOrEmpty(group.MarketItemIcon))
                {
                    LoadIcon(image, "UI/Textures/ipTabs/" + group.MarketItemIcon);
                    return;
                }
            }
            image.gameObject.SetActive(false);
        }

        /// <summary>
        /// Leaves tapTipGroupAnimator null when the group or its Animator is missing, so the two
        /// animate methods then do nothing.
        /// </summary>
        protected void SetupTapTipAnimator()
        {
            GameObject animatorGroup = Container.GetSubElement(elementId, TAPTIP_ANIMATOR_GROUP);
            if(animatorGroup == null)
            {
                return;
            }
            tapTipGroupAnimator = animatorGroup.GetComponent<Animator>();
            if(tapTipGroupAnimator == null)
            {
                return;
            }
        }

        /// <summary>
        /// Plays a fixed state by name, so the Animator must contain a state called
        /// FLIP_TO_TAPTIP's value.
        /// </summary>
        protected void AnimateToTapTipState()
        {
            if(tapTipGroupAnimator != null)
            {
                tapTipGroupAnimator.Play(FLIP_TO_TAPTIP);
            }
        }

        /// <summary>
        /// Unload calls this first, so a flipped item is returned to its normal state before it is
        /// released.
        /// </summary>
        protected void AnimateFromTapTipState()
        {
            if(tapTipGroupAnimator != null)
            {
                tapTipGroupAnimator.Play(RETURN_FROM_TAPTIP);
            }
        }

        /// <summary>
        /// Only works when the template has the tutorial attach sub-element and a player with a
        /// TutorialModule exists; the arrow is enabled after a 0.2 second timed event rather than
        /// at once.
        /// </summary>
        public virtual void ShowTutorialArrow(GameObject shroudTarget = null)
        {
            GameObject tutorialAttach = Container.GetSubElement(elementId, TUTORIAL_ATTACH);
            if (tutorialAttach != null)
            {
                GamePlayer player = Service.Get<GamePlayer>();
                if (player != null)
                {
                    TutorialModule module = player.GetModule<TutorialModule>();
                    if (module != null)
                    {
                        updateTutorial = true;
                        // The lambda reads uxItem when the timer fires, not when it is scheduled.
                        // If the item was unloaded in between, the shroud target is null.
                        Service.Get<GameEvents>().StartTimedEvent(0.2f, () => { module.EnableTutorialArrow(screen, tutorialAttach, shroudTarget == null ? uxItem : shroudTarget); } );
                    }
                }
            }
        }

        /// <summary>
        /// Handle reference counting of loaded icons
        /// </summary>
        /// <param name="image"></param>
        /// <param name="assetName"></param>
        protected void LoadIcon(Image image, string assetName)
        {
            if (loadedIcons == null)
            {
                loadedIcons = new ReferenceCounter<string>();
            }
            // Each call adds one count for the name and asks the screen to load again, even when
            // the same name is already loaded.
            loadedIcons.Add(assetName);
            screen.LoadIcon(image, assetName, true);
        }

        protected void LoadStaticIcon(Image image, string name)
        {
            screen.LoadStaticIcon(image, name, true);
        }

        /// <summary>
        /// The screen is told to unload only when the counter's Remove returns true; otherwise only
        /// the count changes.
        /// </summary>
        public void UnloadIcon(string name)
        {
            if (loadedIcons == null)
            {
                return;
            }
            if (loadedIcons.Remove(name))
            {
                screen.UnloadIcon(name);
            }
        }

        /// <summary>
        /// Unloads each name once, whatever its count, then empties the counter. When no
        /// AssetManager service is set, nothing is unloaded and the counter is kept.
        /// </summary>
        protected void UnloadAllIcons()
        {
            if (loadedIcons == null)
            {
                return;
            }
            if (!Service.IsSet<AssetManager>())
            {
                return;
            }

            foreach (KeyValuePair<string, int> icon in loadedIcons)
            {
                screen.UnloadIcon(icon.Key);
            }
            loadedIcons.Clear();
        }

        // Routes all listeners through to this grid item so they can be auto removed when its destroyed
        protected void AddListener(UnityEvent uevent, UnityAction callback)
        {
            if (eventListeners == null)
            {
                eventListeners = new List<UnityEventBase>();
            }
            // The same event is recorded again if AddListener is called on it twice; clearing it
            // twice is harmless.
            eventListeners.Add(uevent);
            uevent.AddListener(callback);
        }
        protected void AddListener<T>(UnityEvent<T> uevent, UnityAction<T> callback)
        {
            if (eventListeners == null)
            {
                eventListeners = new List<UnityEventBase>();
            }
            eventListeners.Add(uevent);
            uevent.AddListener(callback);
        }
        protected void RemoveAllListeners()
        {
            if (eventListeners == null)
            {
                return;
            }
            foreach (UnityEventBase listener in eventListeners)
            {
                // This clears every runtime listener on the event, including any that were not
                // added through this item.
                listener.RemoveAllListeners();
            }
            eventListeners.Clear();
        }

        public int ShowIndex { get; set; }

        /// <summary>
        /// Always reads and writes the explicit Grid property, so the container's own writes to
        /// Grid are seen here.
        /// </summary>
        protected ItemContainer Container
        {
            get
            {
                return (this as IContainerItem).Grid;
            }
            private set
            {
                (this as IContainerItem).Grid = value;
            }
        }

        protected GameObject uxItem
        {
            get
            {
                return (this as IContainerItem).UXGameObject;
            }
            private set
            {
                (this as IContainerItem).UXGameObject = value;
            }
        }

        public GameObject GameObject
        {
            get
            {
                return uxItem;
            }
        }

        public bool Loaded
        {
            get
            {
                return loaded;
            }
        }

        /// <summary>
        /// The getter uses activeInHierarchy, so it is false while any parent is inactive or when
        /// there is no clone. The setter does nothing without a clone.
        /// </summary>
        public bool Visible
        {
            get
            {
                if (uxItem != null)
                {
                    return uxItem.activeInHierarchy;
                }
                return false;
            }
            set
            {
                if (uxItem != null)
                {
                    uxItem.SetActive(value);
                }
            }
        }

        public virtual bool ShouldShowTutorialArrow()
        {
            return false;
        }

        /// <summary>
        /// index is the item's position in the layout's active list, and GetItemPosition turns it
        /// into a local position.
        /// </summary>
        public void Load(int index)
        {
            if (uxItem == null)
            {
                // CloneItem sets UXGameObject on this item, which is why uxItem is checked again
                // right after.
                Container.CloneItem(this);
            }
            if (uxItem == null)
            {
                Log.Error("Unable to clone grid template item for: {0}", Name);
                return;
            }

            uxItem.SetActive(true);

            BuildMainElements();

            loaded = true;

            // worldPositionStays is false, so the clone keeps its local layout values under the
            // container.
            uxItem.transform.SetParent(Container.transform, false);
            uxItem.transform.localPosition = Container.GetItemPosition(index);

            if (ShouldShowTutorialArrow())
            {
                ShowTutorialArrow(null);
            }
        }

        /// <summary>
        /// Order matters here. The animator reset and OnUnload run while the clone and its
        /// sub-elements still exist. ReleaseItemTemplate needs uxItem before it is cleared. Loaded
        /// becomes false only after all releases are done.
        /// </summary>
        public void Unload()
        {
            AnimateFromTapTipState();
            OnUnload();
            UnloadAllIcons();
            RemoveAllListeners();
            uxItem.SetActive(false);
            uxItem.transform.SetParent(null, false);
            Container.ReleaseItemTemplate(this);
            loaded = false;
            uxItem = null;
        }

        protected virtual void OnUnload() { }

        public virtual bool ShouldShow() { return true; }

        /* Used by sorting */
        public virtual string Title { get { return Item != null ? Item.Title : Name; } }
        /// <summary>
        /// Name is elementId by default, and Title falls back to it when there is no Item.
        /// </summary>
        public virtual string Name { get { return elementId; } }

        /// <summary>
        /// Used when the layout sorts Items. When either title is null the pair counts as equal
        /// (returns 0), so their relative order is not set by this comparison.
        /// </summary>
        public virtual int CompareTo(IContainerItem other) {
            if (Title == null || other == null || other.Title == null) { return 0; }
            return Title.CompareTo(other.Title); 
        }
    }
}
