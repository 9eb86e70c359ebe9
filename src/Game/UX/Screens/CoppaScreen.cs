/*
 * An age-gate window that asks the player for their age. Each edit to the input field is checked,
 * and text that does not parse to a positive integer clears the field and shows the age text. The
 * confirm button parses the text again and, only for a positive number, sends the age to BI and
 * posts an async PlayerAgeSetCommand carrying the text and the player id. A response with status 0
 * stores the age on GamePlayer and closes the screen. Any other status logs an error and leaves
 * the screen open, so the player can enter the age again.
 */
using UnityEngine.UI;
using Princess.Game.BILogging;
using Princess.Game.Player;
using Princess.Game.Server;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Utils.Diagnostics;
using Princess.Utils;
using UnityEngine.Events;

namespace Princess.Game.UX.Screens
{
    public class CoppaScreen : ScreenBase
    {

        /// <summary>
        /// Constants
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/CoppaScreen/ui_coppa";

        private const string AGE_BUTTON = "age_button";

        private const string CONFIRM_BUTTON = "confirm_button";

        private const string ENTER_AGE_BOX = "enter_age_box";

        private const string AGE_TEXT = "age_text";

        private const string AGE_INPUT_FIELD = "age_text_field";
        /// <summary>
        /// State
        /// </summary>
        private Button confirmButton;

        private Text ageText;

        private InputField ageInputField;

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
                return "CoppaScreen";
            }
        }

        protected override bool LoadAsResource
        {
            get
            {
                return true;
            }
        }

        public CoppaScreen() : base("UI/Prefab/CoppaScreen/ui_coppa", true)
        {
        }

        /// <summary>
        /// Called from OnScreenLoaded, because the elements exist only after the base load, so each
        /// load adds its listeners once.
        /// </summary>
        private void LoadUIElements()
        {
            this.ageText = base.GetElement<Text>("age_text");
            this.confirmButton = base.GetElement<Button>("confirm_button");
            // The click sound plays after AgeEntered whether or not an age was accepted.
            this.confirmButton.onClick.AddListener(delegate
            {
                this.AgeEntered();
                Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
            });
            this.ageInputField = base.GetElement<InputField>("age_text_field");
            this.ageInputField.onValueChanged.AddListener(new UnityAction<string>(this.ValidateInput));
        }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            this.LoadUIElements();
        }

        /// <summary>
        /// TryParse leaves age at 0 when it fails, so "abc", "0" and "-3" all send nothing.
        /// </summary>
        private void AgeEntered()
        {
            int age;
            int.TryParse(this.ageInputField.text, out age);
            if (age > 0)
            {
                this.SendSetStateAgeCommand(this.ageInputField.text);
            }
        }

        /// <summary>
        /// Any single bad character clears the whole field. For example, typing "12a" leaves it
        /// empty. An empty field also fails the parse, so the age text stays visible.
        /// </summary>
        private void ValidateInput(string ageInput)
        {
            int age;
            bool parsed = int.TryParse(this.ageInputField.text, out age);
            if (!parsed || age <= 0)
            {
                this.ageInputField.text = string.Empty;
                this.ageText.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Only positive, parsed text reaches here from AgeEntered. The raw text goes to the
        /// server, while the parsed value goes to BI and later to GamePlayer.Age.
        /// </summary>
        private void SendSetStateAgeCommand(string age)
        {
            int playerAge = 0;
            if (int.TryParse(age, out playerAge))
            {
                Service.Get<BI>().SendAgeGateAction(playerAge);
            }
            string playerId = Service.Get<GamePlayer>().PlayerId;
            PlayerAgeSetCommand playerAgeSetCommand = new PlayerAgeSetCommand(age, playerId, delegate(PlayerAgeSetResponse response)
            {
                // A nonzero status is treated as failure, so the stored age is left unchanged and
                // the screen stays open.
                if (response.Status != 0U)
                {
                    Log.Error("Server API - Failed to set player age {0}", new object[]
                    {
                        age
                    });
                    return;
                }
                Service.Get<GamePlayer>().Age = playerAge;
                // The screen closes only after the server accepts the age.
                base.Close(true);
            });
            Service.Get<IServerAPI>().Async(playerAgeSetCommand);
        }
    }
}
