/*
 * Lists every localization entry from game data as a row in a grid, checking the one whose uid
 * equals the client's current language. Clicking an unchecked row stores its uid as the screen's
 * modal result cookie and closes the screen; clicking the checked row only plays the click sound.
 * Rows compare with the checked one first.
 */
using Fabric;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX.Elements.Container;
using Princess.Utils;
using UnityEngine;
using UnityEngine.UI;
using Princess.Game.UX.Elements;
using System.Collections.Generic;

namespace Princess.Game.UX.Screens
{
    public class LanguageSelectScreen : ClosableScreen
    {
        private const string PREFAB_PATH = "UI/Prefab/Settings/ui_language_select";
        private const string LANGUAGE_ITEM_CONTAINER = "language_grid";

        ItemContainer languageContainer;

        public LanguageSelectScreen()
            : base(PREFAB_PATH, true)
        {
            
        }

        protected override DepthLayer Layer { get { return DepthLayer.SETTINGS; } }
        protected override bool BlockCloseDuringTutorial { get { return false; } }

        public override string ScreenTypeName { get { return "LanguageSelectScreen"; } }
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            LoadGrid();
            LoadGridItems();

            // Closing through the close button plays its click sound.
            WillPlayCloseButtonClick = true;
        }

        private void LoadGrid() 
        {
            languageContainer = GetElement<ItemContainer>(LANGUAGE_ITEM_CONTAINER);
            // Start runs before the first Clear; LoadGridItems clears again before adding rows.
            languageContainer.Start();
            languageContainer.Clear();
        }

        private void LoadGridItems()
        {
            languageContainer.Clear();

            string language = string.Empty;

            // Falls back to "en_us" when no ClientSettings service exists; a language matching no
            // uid leaves every row unchecked.
            ClientSettings settings = Service.Get<ClientSettings>();
            if (settings != null)
            {
                language = settings.GetLanguage();
            }
            else
            {
				language = "en_us";
            }

            IEnumerable<LocalizationItem> listLocType = Service.Get<GameData>().GetItemsByType<LocalizationItem>();
            // A row is checked when its uid equals the language string.
            foreach (LocalizationItem localization in listLocType)
            {
				UXLanguageItem newItem;
				// check that the current language setting in clientsettings matches the current loc item's uid
				if (language == localization.Uid)
				{
					newItem = new UXLanguageItem(languageContainer, this, localization.Uid, true);
				}
				else
				{
					// create a non-selected item
					newItem = new UXLanguageItem(languageContainer, this, localization.Uid, false);
				}
				languageContainer.AddItem(newItem);
			}
            
            languageContainer.FitContents(true);
        }

        /// <summary>
        /// Its element id is the prefix plus the uid.
        /// </summary>
        private class UXLanguageItem : ContainerItem<LanguageSelectScreen>
        {
            private const string LANGUAGE_ITEM_PREFIX = "language_item_";
            private const string LANGUAGE_ITEM_TEXT = "language_text";
            private const string LANGUAGE_ITEM_CHECK = "language_selected_check";
            private const string LANGUAGE_ITEM_BUTTON = "language_button";
            private bool selected = false;
            private string itemUid = null;

            public UXLanguageItem(ItemContainer languageContainer, LanguageSelectScreen screen, string itemUid, bool selected)
                :base(LANGUAGE_ITEM_PREFIX + itemUid, languageContainer, screen)
            {
                this.selected = selected;
                this.itemUid = itemUid;
            }

            protected override void BuildMainElements()
            {
                LocalizationItem item = Service.Get<GameData>().GetItem<LocalizationItem>(itemUid);
                // A missing entry logs an error and leaves the row with no text, check state or
                // click handler.
                if (item == null)
                {
                    Princess.Utils.Diagnostics.Log.Error("Unable to find Localization Item {0}", itemUid);
                    return;
                }

                Text text = Container.GetSubElement<Text>(this.elementId, LANGUAGE_ITEM_TEXT);
                text.text = item.LanguageName;

                // set each check mark to not active, unless it's current language is selected
                Image check = Container.GetSubElement<Image>(this.elementId, LANGUAGE_ITEM_CHECK);
				check.gameObject.SetActive(selected);
     
				// get the button element so we can add a listener to it.
                Button button = Container.GetSubElement<Button>(this.elementId, LANGUAGE_ITEM_BUTTON);
                AddListener(button.onClick, OnLanguageSelectClicked);
            }

            private void OnLanguageSelectClicked()
            {
                Service.Get<AudioManager>().PlaySound("UI/Button", "OnLanguageSelectClicked");
                // Clicking the current language does nothing beyond the sound.
                if (!selected)
                {
					Button button = Container.GetSubElement<Button>(this.elementId, LANGUAGE_ITEM_BUTTON);
                    // Later clicks on this row no longer reach the handler.
                    RemoveAllListeners();
                    // The chosen uid goes back through ModalResultCookie; Close gets no argument.
                    screen.ModalResultCookie = itemUid;
                    screen.Close();
                }
            }

            /// <summary>
            /// Returns -1 for a non-row and whenever this row is selected, 1 when only the other is
            /// selected, else 0, so a selected row compares before any other and unselected rows
            /// compare equal.
            /// </summary>
            public override int CompareTo(IContainerItem other)
            {
                UXLanguageItem grandprizeItem = other as UXLanguageItem;

                if (grandprizeItem == null)
                {
                    return -1;
                }

                if (selected)
                {
                    return -1;
                }

                if (grandprizeItem.selected)
                {
                    return 1;
                }

                return 0;
            }
        }
    }
}
