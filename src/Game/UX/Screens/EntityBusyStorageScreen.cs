/*
 * Tells the player that a storage entity is busy and offers a way to continue. On load, the title
 * and description are filled from the entity's title plus localized strings, the buy button is
 * hidden, the entity icon is loaded and the continue button is wired. Continuing either forwards a
 * click to a locked reward character or opens the speed-up screen for the first task character
 * found, and then the screen closes.
 */
namespace Princess.Game.UX.Screens {
    using Data;
    using Data.Items;
    using UnityEngine;
    using UnityEngine.UI;
    using Utils;
    using World;

    public class EntityBusyStorageScreen : ClosableScreen {
        private const string PREFAB_PATH = "UI/Prefab/Entity/ui_entity_busy_status";
        private const string MAIN_IMAGE = "character_icon";
        private const string TITLE_TEXT = "busy_title_text";
        private const string DESCRIPTION_TEXT = "busy_desc_text";
        private const string BUY_BUTTON = "busy_entity_buy_button";
        private const string CONTINUE_BUTTON = "continue_button";
        private const string TITLE_TEXT_UID = "ui_building_busy_title_text";
        private const string DESCRIPTION_TEXT_UID = "ui_building_busy_busy_text";
        private Entity storageEntity;
        private StringData stringData;

        /// <summary>
        /// StringData is fetched once here; SetText handles the case where it is absent.
        /// </summary>
        public EntityBusyStorageScreen( Entity entity ) : base( PREFAB_PATH, true ) {
            this.storageEntity = entity;
            this.stringData = Service.Get<StringData>();
        }

        protected override DepthLayer Layer {
            get {
                return DepthLayer.WINDOW;
            }
        }

        public override string ScreenTypeName {
            get {
                return "EntityBusyStorageScreen";
            }
        }

        protected override void OnScreenLoaded() {
            base.OnScreenLoaded();

            this.SetText( EntityBusyStorageScreen.TITLE_TEXT, EntityBusyStorageScreen.TITLE_TEXT_UID );
            this.SetText( EntityBusyStorageScreen.DESCRIPTION_TEXT, EntityBusyStorageScreen.DESCRIPTION_TEXT_UID );

            Button buyButton;
            // The buy option is hidden whenever the element exists.
            if( this.TryGetElement( EntityBusyStorageScreen.BUY_BUTTON, out buyButton ) && buyButton != null ) {
                buyButton.gameObject.SetActive( false );
            }

            this.AddOnClickActionToButton( EntityBusyStorageScreen.CONTINUE_BUTTON, this.OnContinueButtonClicked, true );

            Image mainImage;
            if( this.TryGetElement( EntityBusyStorageScreen.MAIN_IMAGE, out mainImage ) && mainImage != null ) {
                this.LoadIcon( mainImage, "UI/Textures/Icons/" + this.storageEntity.Item.Icon, true );
            }
        }

        /// <summary>
        /// Missing text elements are skipped, and without StringData the field is blanked.
        /// Otherwise it shows the item title, a space, then the localized string; for example,
        /// title "Mill" and string "is busy" give "Mill is busy".
        /// </summary>
        private void SetText( string textFieldName, string stringUid ) {
            Text textField;
            if( !this.TryGetElement( textFieldName, out textField ) || textField == null ) {
                return;
            }

            if( this.stringData == null ) {
                textField.text = string.Empty;
                return;
            }

            textField.text = string.Format( "{0} {1}", this.storageEntity.Item.Title, this.stringData.GetString( stringUid ) );
        }

        /// <summary>
        /// A locked reward character receives a click at Vector3.zero. Otherwise the active tasks
        /// are searched in Values order and the first one with a character is used. If no task has
        /// a character, or there is no ScreenManager, no speed-up screen opens. The screen closes
        /// in every case.
        /// </summary>
        private void OnContinueButtonClicked() {
            if (this.storageEntity.RewardCharacterLocked) {
                this.storageEntity.RewardCharacter.UserClicked( Vector3.zero );
            }
            else {
                Entity characterEntity = null;
                foreach( TaskItem.Instance taskInstance in this.storageEntity.ActiveTasks.Values ) {
                    if( taskInstance.CharacterEntity != null ) {
                        characterEntity = taskInstance.CharacterEntity;
                        break;
                    }
                }

                ScreenManager screenManager = Service.Get<ScreenManager>();
                if( screenManager != null && characterEntity != null ) {
                    screenManager.ShowSpeedUpScreen( storageEntity, characterEntity );
                }
            }

            this.Close();
        }
    }
}
