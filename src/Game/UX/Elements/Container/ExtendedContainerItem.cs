/*
 * Concrete container entry that fills a cloned template from its GameItem: a clickable button, a
 * title, and, depending on the item type, an icon and a content-group icon. Each sub-element is
 * looked up by its constant name with prefix in front. The data-backed constructor also makes
 * prefix + itemUid the elementId that ContainerItem uses for those lookups. Clicks are forwarded
 * through OnItemClickedEvent with the item. CompareTo orders market and task items by their own
 * comparisons and everything else by title.
 */
using Princess.Utils;
using UnityEngine.UI;
using UnityEngine;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX.Screens;

namespace Princess.Game.UX.Elements.Container
{
    public class ExtendedContainerItem<TParentScreen> : ContainerItem<TParentScreen> where TParentScreen : ScreenBase
    {
        /// <summary>
        /// Base sub-element names; each is used with prefix in front, for example prefix + "title".
        /// </summary>
        protected const string ITEM_TITLE = "title";
        protected const string ITEM_BUTTON = "button";
        protected const string ITEM_ICON = "icon";
        protected const string ITEM_IP_ICON = "ip_icon";

        protected string prefix { get; private set; }

        private Button selectButton;
        public delegate void OnItemClicked(GameItem item);
        public event OnItemClicked OnItemClickedEvent;

        private bool showMe;

        /// <summary>
        /// This constructor sets no Item, so ShouldShow below returns false for such entries unless
        /// Item is assigned later.
        /// </summary>
        public ExtendedContainerItem(string elementId, ItemContainer owner, TParentScreen screen)
            : base(elementId, owner, screen)
        {
            this.prefix = string.Empty;
            this.showMe = true;
        }

        /// <summary>
        /// A null callback adds nothing to the event, so clicks then raise no handler.
        /// </summary>
        public ExtendedContainerItem(string prefix, string itemUid, ItemContainer owner, TParentScreen screen, OnItemClicked OnItemClickedCallback = null, bool showMe = false)
            : base(prefix + itemUid, itemUid, owner, screen)
        {
            this.prefix = prefix;
            this.showMe = showMe;
            this.OnItemClickedEvent += OnItemClickedCallback;
        }

        /// <summary>
        /// Items without data build nothing at all, not even the button listener.
        /// </summary>
        protected override void BuildMainElements()
        {
            if (Item == null)
            {
                return;
            }

            SetButtonListener(prefix + ITEM_BUTTON, OnButtonClicked);

            // Characters show their Name and an icon from the character icon folder. Entities show
            // Title and an icon from the general icon folder. Any other item shows only its Title.
            if (Item is CharacterItem)
            {
                SetTextElement(prefix + ITEM_TITLE, (Item as CharacterItem).Name);
                SetIcon(prefix + ITEM_ICON, "UI/Textures/character_icons/");
            }
            else if (Item is EntityItem)
            {
                SetTextElement(prefix + ITEM_TITLE, Item.Title);
                SetIcon(prefix + ITEM_ICON, "UI/Textures/Icons/");
            }
            else
            {
                SetTextElement(prefix + ITEM_TITLE, Item.Title);
            }

            GameObject gob;
            // The content-group icon is only touched when the template actually has that
            // sub-element; SetContentGroupIcon would otherwise look up a missing image.
            if(Container.TryGetSubElement(elementId, prefix + ITEM_IP_ICON, out gob))
            {
                SetContentGroupIcon(prefix + ITEM_IP_ICON);
            }
        }

        /// <summary>
        /// Raises OnItemClickedEvent with Item, or does nothing when there are no subscribers.
        /// </summary>
        protected virtual void OnButtonClicked()
        {
            if (OnItemClickedEvent != null)
            {
                OnItemClickedEvent(Item);
            }
        }

        /// <summary>
        /// Only entries backed by a GameItem take part in the layout's active list.
        /// </summary>
        public override bool ShouldShow()
        {
            return Item != null;
        }

        public override int CompareTo(IContainerItem other)
        {
            // item is null when other is a different container item type, and the market and task
            // branches are then skipped in favour of the title comparison.
            ExtendedContainerItem<TParentScreen> item = other as ExtendedContainerItem<TParentScreen>;
            // A null other returns -1, which places this item before it.
            if(other == null)
            {
                return -1;
            }

            // The type-specific comparisons are chosen by this item's own Item type. The other
            // item's Item is passed through as-is.
            if(Item is IMarketItem && item != null)
            {
                return (Item as IMarketItem).CompareTo(item.Item as IMarketItem);
            }
            if (Item is TaskItem && item != null)
            {
                return (Item as TaskItem).CompareTo(item.Item as TaskItem);
            }

            return Title.CompareTo(other.Title);
        }
    }
}
