/*
 * Tells the player that not enough clearable entities of a given kind were found, naming the
 * entity item and showing its icon. OnScreenLoaded logs an error and closes when no item was
 * supplied. Otherwise it wires both buttons to close with false and fills the localized title and
 * body. It shows the item's icon, or hides the icon element when the item has none.
 */
using System.Text;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX.Elements;
using Princess.Game.UX.Elements.Container;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    public class NotEnoughEntitiesFoundScreen : ClosableScreen
    {
        private const string PREFAB_PATH = "UI/Prefab/inAppPurchase/ui_not_enough";

        //-------------------
        // ELEMENT NAMES
        //
        private const string NO_BUTTON = "no_button";
        private const string YES_BUTTON = "yes_button";
        private const string TITLE_TEXT = "title_text";
        private const string BODY1_TEXT = "body_text_1";
        private const string RESOURCE_ICON = "resource_icon";

        //-------------------
        // STRINGS
        //
        private const string NO_CLEARABLES_FOUND_TITLE = "str_ui_not_enough_clearable_title";
        private const string NO_CLEARABLES_FOUND_DESC = "str_ui_not_enough_clearable_desc";

        private EntityItem entityItem;

        public NotEnoughEntitiesFoundScreen(EntityItem entityItem)
            : base(PREFAB_PATH)
        {
            this.entityItem = entityItem;
        }

        public override string ScreenTypeName
        {
            get { return "NotEnoughEntitiesFoundScreen"; }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get { return global::Princess.Game.UX.ScreenQueueOrder.NOT_ENOUGH_SCREEN; }
        }

        protected override DepthLayer Layer
        {
            get { return DepthLayer.WINDOW; }
        }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            // Checked before any element is filled, since every later step reads from entityItem.
            if (entityItem == null)
            {
                Log.Error("NotEnoughEntitiesFoundScreen was created with null entityItem data");
                Close();
                return;
            }

            InitNotEnoughScreenForEntity();
        }

        private void InitNotEnoughScreenForEntity()
        {
            // buttons
            Button yesButton;
            if (TryGetElement(YES_BUTTON, out yesButton))
            {
                // Both buttons close with the same false result, so a listener on the modal result
                // cannot tell them apart.
                yesButton.onClick.AddListener(() => { Close(false); });
            }

            Button noButton;
            if (TryGetElement(NO_BUTTON, out noButton))
            {
                noButton.onClick.AddListener(() => { Close(false); });
            }

            // Without StringData the title and body are left as the prefab has them, while the
            // buttons and icon are still set up.
            StringData stringData = Service.Get<StringData>();
            if (stringData != null)
            {
                // title
                Text titleText;
                if (TryGetElement(TITLE_TEXT, out titleText))
                {
                    titleText.text = stringData.GetString(NO_CLEARABLES_FOUND_TITLE);
                }

                // body1
                Text body1Text;
                if (TryGetElement(BODY1_TEXT, out body1Text))
                {
                    // The description is quoted ahead of the localized sentence, so a description
                    // of Old Tree yields the quoted name followed by a space and the description
                    // string.
                    body1Text.text = string.Format("\"{0}\" {1}", entityItem.Description, stringData.GetString(NO_CLEARABLES_FOUND_DESC));
                }
            }

            Image icon;
            if (TryGetElement(RESOURCE_ICON, out icon))
            {
                // An empty icon name hides the image element instead of loading a path that ends
                // at the icons folder.
                if (!string.IsNullOrEmpty(entityItem.Icon))
                {
                    LoadIcon(icon, "UI/Textures/Icons/" + entityItem.Icon, true);
                }
                else
                {
                    icon.gameObject.SetActive(false);
                }
            }
        }
    }
}
