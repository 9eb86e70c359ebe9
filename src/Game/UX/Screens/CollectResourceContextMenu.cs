/*
 * A context menu over a world entity that shows only a draggable collect-tool icon. On load the
 * base screen is set up first, then the icon texture is loaded from the stored icon name, and then
 * the timer, amount, target and hotspot visuals are hidden. Starting a drag hides the background
 * and arrow. While the drag moves over an object named "buttonClick", a COLLECT_FROM_ENTITY event
 * is fired with that object. Releasing the drag anywhere closes the menu.
 */
using Princess.Game.UX.Elements;
using Princess.Utils;
using Princess.Game.Events;
using Princess.Game.World;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
namespace Princess.Game.UX.Screens
{
    public class CollectResourceContextMenu : Princess.Game.UX.Screens.AbstractContextMenu
    {
        private const string PREFAB_PATH = "UI/Prefab/contextual/ui_context_menu";

        private const string TIMER_CONTAINER = "timer_container";

        private const string COLLECT_TRIGGER = "buttonClick";

        protected GameObject timerContainer;

        /// <summary>
        /// Icon file name only; LoadResourceTexture adds the folder prefix.
        /// </summary>
        private string collectToolIcon;

        public CollectResourceContextMenu(Princess.Game.World.Entity owner, string collectToolIcon) : base(owner, "UI/Prefab/contextual/ui_context_menu", null, false)
        {
            this.collectToolIcon = collectToolIcon;
        }

        public override string ScreenTypeName
        {
            get
            {
                return "CollectResourceContextMenu";
            }
        }

        /// <summary>
        /// The base load runs first so that the inherited element references used below are in
        /// place before the icon is loaded or anything is hidden.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            this.LoadResourceTexture();
            this.SetupGameObjects();
        }

        public override void LoadResourceTexture()
        {
            // The path is built by prefixing the folder, so an icon name "axe" loads
            // "UI/Textures/Icons/axe".
            base.LoadIcon(this.resourceIcon, "UI/Textures/Icons/" + this.collectToolIcon, true);
        }

        private void SetupGameObjects()
        {
            // The timer is looked up here because it is kept only by this subclass; the other
            // hidden elements are base fields.
            this.timerContainer = base.GetElement("timer_container");
            this.timerContainer.gameObject.SetActive(false);
            this.amountText.gameObject.SetActive(false);
            this.targetContainer.gameObject.SetActive(false);
            this.collectTargetContainer.gameObject.SetActive(false);
            this.targetIcon.GetComponent<Image>().gameObject.SetActive(false);
            this.hotspotImage.GetComponent<Image>().gameObject.SetActive(false);
        }

        /// <summary>
        /// Any release closes the menu, whichever surface it lands on, and returns false.
        /// </summary>
        public override bool OnDragRelease(UXDragDropItem uxDropItem, GameObject surface)
        {
            base.Close(true);
            return false;
        }

        public override bool OnDragMove(UXDragDropItem uxDropItem, PointerEventData eventData)
        {
            // This runs on every move event, so each move over the button fires the event again
            // with the hovered object as its only argument.
            if (eventData.pointerEnter != null && eventData.pointerEnter.name == "buttonClick")
            {
                Service.Get<GameEvents>().FireEvent(GameEventType.COLLECT_FROM_ENTITY, new object[]
                {
                    eventData.pointerEnter
                });
            }
            return true;
        }

        /// <summary>
        /// Hiding the background and arrow leaves only the dragged icon on screen.
        /// </summary>
        public override bool OnDragStart(UXDragDropItem uxDropItem)
        {
            this.backgroundImage.gameObject.SetActive(false);
            this.arrowIcon.gameObject.SetActive(false);
            return true;
        }
    }
}
