/*
 * Asks the player to allow push notifications, dressed with the title, icon and up to two
 * characters of a task. OnScreenLoaded fills each optional element only when the prefab contains
 * it. For slot i it pairs task.Characters[i] with task.Item.Outfits[i] to get the name and
 * portrait, and it hides any slot that has no character. Both buttons play the button sound, store
 * the player's choice in the player_notification_state scalar with a different value each, and
 * close. Only the yes button also registers local notifications and enables push in the Swrve
 * plugin.
 */
using Princess.Game.Data.Items;
using Princess.Game.Data;
using Princess.Game.Notifications;
using Princess.Game.Player;
using Princess.Plugin;
using Princess.Plugin.Swrve;
using Princess.Utils;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Panel asking the player to allow push notifications.
    /// </summary>
    public class NotificationPermissionScreen : ScreenBase
    {
        private const string PREFAB_PATH = "UI/Prefab/contextual/ui_push_notification";

        private const string NPS_YES_BUTTON = "push_yes_button";
        private const string NPS_NO_BUTTON = "push_no_button";
        private const string NPS_TITLE_TEXT = "push_title_text";
        private const string NPS_MOMENT_ICON = "push_moment_icon";
        private const string NPS_CHAR1_IMAGE = "push_character_image";
        private const string NPS_CHAR1_NAME = "charactername1";
        private const string NPS_CHAR2_IMAGE = "push_character_tandem_image";
        private const string NPS_CHAR2_NAME = "charactername2";

        private UnityEngine.UI.Text titleText;
        private UnityEngine.UI.Image momentIcon;
        private UnityEngine.UI.Text char1Text;
        private UnityEngine.UI.Image char1Image;
        private UnityEngine.UI.Text char2Text;
        private UnityEngine.UI.Image char2Image;
        /// <summary>
        /// Source of everything displayed; it and its Item must be non-null when the screen loads.
        /// </summary>
        private TaskItem.Instance task;

        public NotificationPermissionScreen(TaskItem.Instance task)
			: base(PREFAB_PATH, true)
        {
            this.task = task;
        }

        protected override DepthLayer Layer
        {
            get { return DepthLayer.WINDOW; }
        }

        public override string ScreenTypeName
        {
            get { return "NotificationPermissionScreen"; }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            // Queued at the level up screen's position rather than at an order of its own.
            get { return ScreenQueueOrder.LEVEL_UP_SCREEN; }
        }

        protected override void OnScreenLoaded()
        {
			base.OnScreenLoaded();

            // Each text and image looked up here is null-checked before use, so the prefab may
            // omit any of them; the two buttons below are used without a check.
            titleText = GetElement<UnityEngine.UI.Text>(NPS_TITLE_TEXT);
            momentIcon = GetElement<UnityEngine.UI.Image>(NPS_MOMENT_ICON);
            char1Text = GetElement<UnityEngine.UI.Text>(NPS_CHAR1_NAME);
            char1Image = GetElement<UnityEngine.UI.Image>(NPS_CHAR1_IMAGE);
            char2Text = GetElement<UnityEngine.UI.Text>(NPS_CHAR2_NAME);
            char2Image = GetElement<UnityEngine.UI.Image>(NPS_CHAR2_IMAGE);

            if (titleText != null)
            {
                titleText.text = task.Item.Title;
            }

            if (momentIcon != null)
            {
                LoadIcon(momentIcon, "UI/Textures/Icons/" + task.Item.Icon);
            }

            // Slot 1 takes its name from the first character and its portrait from the first
            // outfit of the task item, so Outfits needs an entry for each character shown.
            if (task.Characters.Count > 0)
            {
                // The item must be a CharacterItem, because the as cast gives null otherwise.
                CharacterItem character = task.Characters[0].Item as CharacterItem;

                if (char1Text != null)
                {
                    char1Text.text = character.Name;
                }

                OutfitItem outfit = Service.Get<GameData>().GetItem<OutfitItem>(task.Item.Outfits[0]);
                if (char1Image != null)
                {
                    LoadIcon(char1Image, "UI/Textures/dialogue_character/" + outfit.FullPortrait);
                }
            }
            else
            {
                // With no characters, both slots end up hidden, since the Count > 1 check below
                // also fails.
                if (char1Image != null)
                {
                    char1Image.gameObject.SetActive(false);
                }
                
                if (char1Text != null)
                {
                    char1Text.gameObject.SetActive(false);
                }
            }

            // Slot 2 mirrors slot 1, using index 1 of both the character list and the outfit list.
            if (task.Characters.Count > 1)
            {
                CharacterItem character = task.Characters[1].Item as CharacterItem;
                if (char2Text != null)
                {
                    char2Text.text = character.Name;
                }

                OutfitItem outfit = Service.Get<GameData>().GetItem<OutfitItem>(task.Item.Outfits[1]);
                if (char2Image != null)
                {
                    LoadIcon(char2Image, "UI/Textures/dialogue_character/" + outfit.FullPortrait);
                }
            }
            else
            {
                if (char2Image != null)
                {
                    char2Image.gameObject.SetActive(false);
                }
                
                if (char2Text != null)
                {
                    char2Text.gameObject.SetActive(false);
                }
            }

            // hook up buttons
            var yesButton = GetElement<UnityEngine.UI.Button>(NPS_YES_BUTTON);
            // On the yes path, the scalar is written first, then local notifications are
            // registered and refreshed, then remote push is enabled; each service that may be
            // absent is checked before use.
            yesButton.onClick.AddListener(() =>
            {
                Service.Get<AudioManager>().PlaySound("UI/Button");
                var playerData = Service.Get<PlayerData>();
                // Records acceptance as 3; the no button stores 4 in the same scalar.
                playerData.SetScalar("player_notification_state", 3, null, true);

				var notificationManager = Service.Get<LocalNotificationManager>();
				if (notificationManager != null)
				{
					notificationManager.RegisterForNotifications();
					notificationManager.RefreshNotifications();
				}

				var swrvePlugin = Service.Get<PluginManager>().GetPlugin<SwrvePlugin>();
				if (swrvePlugin != null)
				{
					// Opt in to Swrve push.
					swrvePlugin.EnablePushNotifications(true);
				}

                Close(null);
            });

            var noButton = GetElement<UnityEngine.UI.Button>(NPS_NO_BUTTON);
            // Declining only records the choice and closes; no notification registration happens.
            noButton.onClick.AddListener(() =>
            {
                Service.Get<AudioManager>().PlaySound("UI/Button");
                var playerData = Service.Get<PlayerData>();
                playerData.SetScalar("player_notification_state", 4, null, true);
                Close(null);
            });
        }
    }
}
