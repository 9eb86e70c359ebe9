/*
 * Implements a debug modal screen whose buttons, toggles and text fields run test actions. Those
 * actions include granting rewards through the server, skipping the tutorial, resetting the
 * player, cycling simulated IAP errors and editing debug PlayerPrefs values. OnScreenLoaded looks
 * up each prefab element by name and attaches a handler; an element that is not found is skipped.
 * Reward and character level-up both use one shared title/input/OK text box, and each flow adds
 * its own OK listener and removes it on confirm. Server-side changes go through GiveReward, which
 * wraps a reward string in a command sent by the server API.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Princess.Game.Controllers;
using Princess.Game.Controllers.GameStates;
using Princess.Game.Data;
using Princess.Game.Server;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.World;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Plugin.IAP;
using Princess.Game.Player.Module.TutorialModule;

namespace Princess.Game.UX.Screens
{
	public class CheatMenuScreen : ModalScreen
	{
		/// <summary>
		/// The string constants match the literals passed to GetElement and to the base constructor
		/// below, so renaming an element in the prefab means changing both the constant and the
		/// literal.
		/// </summary>
		private const string PREFAB_PATH = "UI/Prefab/CheatMenu/ui_cheat_menu";

		private const string LEVEL_UP_BUTTON = "level_up_button";

		private const string REWARD_SCALAR_BUTTON = "reward_scalar_button";

		private const string LEVEL_UP_CHARACTER_BUTTON = "level_character_button";

		private const string TB_TITLE_TEXT = "tb_title_text";

		private const string TB_OK_BUTTON = "tb_ok_button";

		private const string TB_INPUT_FIELD = "tb_input_field";

		private const string CURRENT_TUTORIAL_STEP_TEXT = "current_step";

		private const string SKIP_TUTORIAL_BUTTON = "skip_tutorial_step_button";

		private const string COMPLETE_TUTORIAL_BUTTON = "skip_full_tutorial_button";

		private const string UPLOAD_PERF_PROFILE_BUTTON = "upload_perf_profile_button";

		private const string STRESS_TEST_LOCATION_BUTTON = "stress_test_location_button";

		private const string DAILY_QUEST_BUTTON = "daily_quest_button";

		private const string WELCOME_PACKAGE_BUTTON = "welcome_package_button";

		private const string RATE_APP_BUTTON = "rate_app_button";

		private const string TEST_GCS_BUTTON = "test_gcs_button";

		private const string TOGGLE_SHOW_COLLISION = "toggle_show_collision";

		private const string SERVER_SELECT_BUTTON = "server_select_button";

		private const string IAP_MODE_BUTTON = "iap_mode_button";

		private const string RESET_GAME_BUTTON = "reset_game_button";

		private const string RESET_BUTTON_TEXT = "reset_text";

		private const string DATE_OFFSET_INPUT_FIELD = "date_offset_input_field";

		private const string TOGGLE_PERF_STATS_BUTTON = "toggle_perf_stats_button";

		private const string TOGGLE_IN_GAME_DEBUG_TEXT_BUTTON = "toggle_in_game_text_button";

		private const string LOAD_UNLOCKED_BUNDLES_TOGGLE_BUTTON = "load_unlocked_bundles_toggle_button";

		/// <summary>
		/// The tb fields form the shared text box. They are assigned at the end of OnScreenLoaded,
		/// and each confirm handler reads the input field to get the value it acts on.
		/// </summary>
		private Button tbOkButton;

		private InputField tbInputField;

		private Text tbTitleText;

		private Button testGcsButton;

		private Text currentTutorialStepText;

		/// <summary>
		/// Holds the last character id confirmed for level-up, so reopening that prompt pre-fills
		/// it for repeated level-ups.
		/// </summary>
		private string lastLeveledCharacter = string.Empty;

		protected override DepthLayer Layer
		{
			get
			{
				return DepthLayer.SETTINGS;
			}
		}

		public override string ScreenTypeName
		{
			get
			{
				return "CheatMenuScreen";
			}
		}

		/// <summary>
		/// Returning false lets this menu be closed even while a tutorial is running.
		/// </summary>
		protected override bool BlockCloseDuringTutorial
		{
			get
			{
				return false;
			}
		}

		protected override bool LoadAsResource
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Returns an empty string, and ignores writes, until OnScreenLoaded has bound the input
		/// field or if the prefab has none.
		/// </summary>
		public string InputText
		{
			get
			{
				if (this.tbInputField != null)
				{
					return this.tbInputField.text;
				}
				return string.Empty;
			}
			set
			{
				if (this.tbInputField != null)
				{
					this.tbInputField.text = value;
				}
			}
		}

		public CheatMenuScreen() : base("UI/Prefab/CheatMenu/ui_cheat_menu", true)
		{
		}

		/// <summary>
		/// Every optional element is null-checked, so a prefab without a given button just loses
		/// that cheat. The date offset field is the exception and is used directly.
		/// </summary>
		protected override void OnScreenLoaded()
		{
			base.OnScreenLoaded();
			Button button = base.GetElement<Button>("level_up_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnLevelUpButtonClick));
			}
			button = base.GetElement<Button>("reward_scalar_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnRewardScalarButtonClick));
			}
			button = base.GetElement<Button>("level_character_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnLevelUpCharacterButtonClick));
			}
			button = base.GetElement<Button>("skip_tutorial_step_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnTutorialSkipButtonClick));
			}
			button = base.GetElement<Button>("skip_full_tutorial_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnTutorialCompleteButtonClick));
			}
			button = base.GetElement<Button>("reset_game_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnResetButtonClick));
			}
			button = base.GetElement<Button>("daily_quest_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnGenerateDailyButtonClick));
			}
			Toggle toggle = base.GetElement<Toggle>("toggle_show_collision");
			if (toggle != null)
			{
				toggle.onValueChanged.AddListener(new UnityAction<bool>(this.OnToggleShowCollision));
				// The listener is already attached, so assigning isOn calls OnToggleShowCollision
				// if the stored flag differs from the prefab default; that call writes the same
				// value back to the Location.
				if (Service.Get<Location>() != null)
				{
					toggle.isOn = Service.Get<Location>().DebugShowCollision;
				}
			}
			button = base.GetElement<Button>("upload_perf_profile_button");
			if (button != null)
			{
				// The profile and stress-test buttons are disabled, not hidden, when their service
				// is not registered.
				if (Service.IsSet<Princess.Utils.Diagnostics.Performance>())
				{
					button.onClick.AddListener(new UnityAction(this.OnUpdatePerfProfileClick));
				}
				else
				{
					button.interactable = false;
				}
			}
			button = base.GetElement<Button>("stress_test_location_button");
			if (button != null)
			{
				if (Service.IsSet<GamePlayer>())
				{
					button.onClick.AddListener(new UnityAction(this.OnRunStressTestClick));
				}
				else
				{
					button.interactable = false;
				}
			}
			this.testGcsButton = base.GetElement<Button>("test_gcs_button");
			if (this.testGcsButton != null)
			{
				this.testGcsButton.interactable = false;
			}
			button = base.GetElement<Button>("toggle_perf_stats_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnTogglePerfStatsButton));
			}
			button = base.GetElement<Button>("toggle_in_game_text_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnToggleInGameDebugText));
			}
			button = base.GetElement<Button>("welcome_package_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnWelcomePackageButtonClick));
			}
			button = base.GetElement<Button>("rate_app_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnRateAppButtonClick));
			}
			button = base.GetElement<Button>("server_select_button");
			if (button != null)
			{
				button.onClick.AddListener(new UnityAction(this.OnServerSelectButtonClick));
			}
			// Each label is set right after its handler is attached, so the button shows the
			// current state as soon as the menu opens.
			base.AddOnClickActionToButton("iap_mode_button", new UnityAction(this.OnIapModeButtonClick), true);
			this.SetIAPModeButtonText();
			base.AddOnClickActionToButton("load_unlocked_bundles_toggle_button", new UnityAction(this.OnUnlockedBundleLoadToggleButtonClick), true);
			this.SetUnlockedBundleLoadToggleButtonText();
			// PlayerPrefs.GetInt returns 0 for an unset key, so a fresh install shows "0". Each
			// edit is saved through SetDateOffsetAsText.
			InputField dateOffsetField = base.GetElement<InputField>("date_offset_input_field");
			dateOffsetField.text = PlayerPrefs.GetInt("date_offset").ToString();
			dateOffsetField.onValueChanged.AddListener(new UnityAction<string>(this.SetDateOffsetAsText));
			this.currentTutorialStepText = base.GetElement<Text>("current_step");
			this.SetTutorialStepText();
			// These text-box elements are fetched last. The reward-scalar handlers null-check
			// them; the character level-up handlers use them directly.
			this.tbOkButton = base.GetElement<Button>("tb_ok_button");
			this.tbInputField = base.GetElement<InputField>("tb_input_field");
			this.tbTitleText = base.GetElement<Text>("tb_title_text");
		}

		private void OnToggleInGameDebugText()
		{
			Cheats.ShowInGameDebugText = !Cheats.ShowInGameDebugText;
		}

		/// <summary>
		/// Acts as a toggle: creates and loads a PerformanceScreen when none is open, otherwise
		/// closes the one found.
		/// </summary>
		private void OnTogglePerfStatsButton()
		{
			PerformanceScreen screen = Service.Get<ScreenManager>().GetScreen<PerformanceScreen>();
			if (screen == null)
			{
				screen = new PerformanceScreen();
				screen.Load();
				return;
			}
			screen.Close(null);
		}

		private void OnUpdatePerfProfileClick()
		{
			Princess.Utils.Diagnostics.Performance performance = Service.Get<Princess.Utils.Diagnostics.Performance>();
			if (performance == null)
			{
				return;
			}
		}

		private void OnRunStressTestClick()
		{
			// Sets suppress_wander to 0 before traveling to the stress location with a HomeState,
			// then closes this menu.
			Service.Get<PlayerData>().SetScalar("suppress_wander", 0, null, false, false);
			Service.Get<GamePlayer>().Travel("loc_fairytales_stressed_out", new HomeState(), true);
			this.Close(null);
		}

		/// <summary>
		/// Sets the label to the fixed completion text when the tutorial_complete scalar is 0.
		/// Otherwise it shows the Uid of the tutorial module's active segment, or stays empty when
		/// there is no player, module or active segment.
		/// </summary>
		private void SetTutorialStepText()
		{
			if (Service.Get<PlayerData>().GetScalar("tutorial_complete", null) == 0)
			{
				this.currentTutorialStepText.text = "Tutorial Complete!";
				return;
			}
			this.currentTutorialStepText.text = string.Empty;
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer != null)
			{
				TutorialModule module = gamePlayer.GetModule<TutorialModule>();
				if (module != null && module.ActiveSegment != null)
				{
					this.currentTutorialStepText.text = module.ActiveSegment.Uid;
				}
			}
		}

		/// <summary>
		/// Grants xpNeeded as a reward string in "amount*name" form. For example, xpNeeded 250
		/// gives "250*xp". Nothing happens if the data service is missing or CurrentLevelXp returns
		/// false.
		/// </summary>
		private void OnLevelUpButtonClick()
		{
			LevelUpData levelUpData = Service.Get<LevelUpData>();
			int level;
			int xp;
			int xpNeeded;
			if (levelUpData != null && levelUpData.CurrentLevelXp(out level, out xp, out xpNeeded))
			{
				this.GiveReward(string.Format("{0}*{1}", xpNeeded, "xp"));
			}
		}

		/// <summary>
		/// Only prepares the text box by attaching the confirm listener, setting the title and
		/// clearing and focusing the input. The reward is sent when OK is pressed.
		/// </summary>
		private void OnRewardScalarButtonClick()
		{
			if (this.tbOkButton != null)
			{
				this.tbOkButton.onClick.AddListener(new UnityAction(this.OnRewardScalarConfirmed));
			}
			if (this.tbTitleText != null)
			{
				this.tbTitleText.text = "Reward Scalar";
			}
			if (this.tbInputField != null)
			{
				this.tbInputField.text = string.Empty;
				this.tbInputField.Select();
			}
		}

		/// <summary>
		/// Detaches itself from OK so the next use of the shared text box runs only its own flow.
		/// It then sends the raw input text, such as "100*xp", as the reward string.
		/// </summary>
		public void OnRewardScalarConfirmed()
		{
			if (this.tbOkButton != null)
			{
				this.tbOkButton.onClick.RemoveListener(new UnityAction(this.OnRewardScalarConfirmed));
			}
			if (this.tbInputField != null)
			{
				this.GiveReward(this.tbInputField.text);
			}
		}

		/// <summary>
		/// Sends the command with Sync and logs the result; a status of 0 means success. The reward
		/// string is passed through unchanged.
		/// </summary>
		private void GiveReward(string reward)
		{
			string playerId = Service.Get<GamePlayer>().PlayerId;
			CheatsRewardApplyCommand cmd = new CheatsRewardApplyCommand(reward, playerId, delegate(TestRewardApplyResponse response)
			{
				if (response.Status == 0u)
				{
					Log.Info("Server API - Modify Scalar responded with SUCCESS", new object[0]);
				}
				else
				{
					Log.Error("Server API - Modify Scalar responded with {0}", new object[]
					{
						response.Status
					});
				}
			});
			Service.Get<IServerAPI>().Sync(cmd);
		}

		/// <summary>
		/// Pre-fills the input with the last confirmed character id and attaches the character
		/// confirm listener to the shared OK button.
		/// </summary>
		private void OnLevelUpCharacterButtonClick()
		{
			this.tbOkButton.onClick.AddListener(new UnityAction(this.OnCharacterLevelUpConfirmed));
			this.tbTitleText.text = "Level Up A Character";
			this.tbInputField.text = this.lastLeveledCharacter;
			this.tbInputField.Select();
		}

		/// <summary>
		/// Saves the entered id before leveling, so the next prompt offers the same character.
		/// </summary>
		private void OnCharacterLevelUpConfirmed()
		{
			this.tbOkButton.onClick.RemoveListener(new UnityAction(this.OnCharacterLevelUpConfirmed));
			this.lastLeveledCharacter = this.tbInputField.text;
			this.LevelUpCharacter(this.tbInputField.text);
		}

		/// <summary>
		/// Builds the reward name from the character id plus "_xp". For example, xpNeeded 40 and
		/// character "abc" give "40*abc_xp". Returns without sending anything if
		/// CharacterLevelUpData is not registered or has no level data for that character.
		/// </summary>
		private void LevelUpCharacter(string character)
		{
			if (!Service.IsSet<CharacterLevelUpData>())
			{
				return;
			}
			int level;
			int xp;
			int xpNeeded;
			if (!Service.Get<CharacterLevelUpData>().CurrentLevelXp(character, out level, out xp, out xpNeeded))
			{
				return;
			}
			this.GiveReward(string.Format("{0}*{1}{2}", xpNeeded, character, "_xp"));
		}

		/// <summary>
		/// Advances one segment, then refreshes the step label so it shows the new active segment.
		/// </summary>
		private void OnTutorialSkipButtonClick()
		{
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer != null)
			{
				TutorialModule module = gamePlayer.GetModule<TutorialModule>();
				if (module != null)
				{
					module.GotoNextSegment(true);
					this.SetTutorialStepText();
				}
			}
		}

		/// <summary>
		/// After the module completes the tutorial, clears the two suppress scalars. This runs even
		/// when no player or module was found.
		/// </summary>
		private void OnTutorialCompleteButtonClick()
		{
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer != null)
			{
				TutorialModule module = gamePlayer.GetModule<TutorialModule>();
				if (module != null)
				{
					module.CheatCompleteTutorial();
					this.SetTutorialStepText();
				}
			}
			Service.Get<PlayerData>().SetScalar("suppress_building_collect_indicators", 0, null, false, false);
			Service.Get<PlayerData>().SetScalar("suppress_wander", 0, null, false, false);
		}

		/// <summary>
		/// Unlike GiveReward, this uses Async. Utilities.ResetGame runs only inside the callback
		/// when the status is 0, so a failed reset leaves the current game running.
		/// </summary>
		public void OnResetButtonClick()
		{
			Service.Get<AudioManager>().PlaySound("UI/Button", "#11 Button Click - OnResetButtonClick");
			string playerId = Service.Get<GamePlayer>().PlayerId;
			Server.Commands.Test.TestPlayerResetCommand cmd = new Server.Commands.Test.TestPlayerResetCommand(playerId, delegate(Server.Commands.Test.TestPlayerResetResponse response)
			{
				if (response.Status == 0u)
				{
					Log.Info("Server API - Player Reset Successfully {0}", new object[]
					{
						response.Status
					});
					Utilities.ResetGame();
				}
				else
				{
					Log.Error("Server API - And error has occurred while trying to reset players data {0}", new object[]
					{
						response.Status
					});
				}
			});
			Service.Get<IServerAPI>().Async(cmd);
		}

		private void OnToggleShowCollision(bool newValue)
		{
			if (Service.Get<Location>() != null)
			{
				Service.Get<Location>().DebugShowCollision = newValue;
			}
		}

		private void OnGenerateDailyButtonClick()
		{
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer != null)
			{
				DailyQuestModule module = gamePlayer.GetModule<DailyQuestModule>();
				if (module != null)
				{
					module.GenerateDailyObjectives();
				}
			}
		}

		private void OnWelcomePackageButtonClick()
		{
			WelcomePackageScreen welcomePackageScreen = new WelcomePackageScreen();
			welcomePackageScreen.Load();
		}

		private void OnRateAppButtonClick()
		{
			RateThisAppScreen rateThisAppScreen = new RateThisAppScreen();
			rateThisAppScreen.Load();
		}

		/// <summary>
		/// Looks up the scene object named "Core" and shows its ServerOverrideMenu component.
		/// Nothing happens if either is absent.
		/// </summary>
		private void OnServerSelectButtonClick()
		{
			GameObject core = GameObject.Find("Core");
			if (core != null)
			{
				ServerOverrideMenu serverOverrideMenu = core.GetComponent<ServerOverrideMenu>();
				if (serverOverrideMenu != null)
				{
					serverOverrideMenu.MakeVisible();
				}
			}
		}

		/// <summary>
		/// Cycles the simulated initialization error by comparing its integer value with the number
		/// of enum names. With three names, the value 2 increments to 3, which is not less than 3,
		/// so it wraps to NONE. The controller is then shut down and re-initialized so the new mode
		/// takes effect, and the label is refreshed.
		/// </summary>
		private void OnIapModeButtonClick()
		{
			IAPController iAPController = Service.Get<IAPController>();
			if (iAPController == null)
			{
				return;
			}
			iAPController.simulatedInitializationError++;
			if ((int)iAPController.simulatedInitializationError >= Enum.GetNames(typeof(SimulatedInitializationError)).Length)
			{
				iAPController.simulatedInitializationError = SimulatedInitializationError.NONE;
			}
			iAPController.Shutdown();
			iAPController.Init(string.Empty);
			this.SetIAPModeButtonText();
		}

		/// <summary>
		/// Writes "IAP Mode:" and the current enum name to the Text on the button's child named
		/// "text". It returns silently when there is no IAPController.
		/// </summary>
		private void SetIAPModeButtonText()
		{
			IAPController iAPController = Service.Get<IAPController>();
			if (iAPController == null)
			{
				return;
			}
			Button button;
			if (base.TryGetElement<Button>("iap_mode_button", out button))
			{
				Transform textChild = button.gameObject.transform.FindChild("text");
				if (textChild == null)
				{
					Log.Error("Text child not found on IAP_MODE_BUTTON", new object[0]);
					return;
				}
				Text label = textChild.GetComponent<Text>();
				string labelText = string.Format("IAP Mode:\n{0}", iAPController.simulatedInitializationError);
				Debug.LogWarning(labelText);
				label.text = labelText;
			}
		}

		/// <summary>
		/// Only a stored 1 counts as on, so an unset or other value reads as off and the next click
		/// stores 1.
		/// </summary>
		private void OnUnlockedBundleLoadToggleButtonClick()
		{
			bool onlyUnlocked = PlayerPrefs.GetInt("Princess_DebugOnlyLoadUnlockedBundles") == 1;
			onlyUnlocked = !onlyUnlocked;
			PlayerPrefs.SetInt("Princess_DebugOnlyLoadUnlockedBundles", onlyUnlocked ? 1 : 0);
			this.SetUnlockedBundleLoadToggleButtonText();
		}

		/// <summary>
		/// The label shows "Load Only Unlocked Bundles" only when the stored value is 1; any other
		/// value shows "Load All Bundles".
		/// </summary>
		private void SetUnlockedBundleLoadToggleButtonText()
		{
			Button button;
			if (base.TryGetElement<Button>("load_unlocked_bundles_toggle_button", out button))
			{
				Transform textChild = button.gameObject.transform.FindChild("text");
				if (textChild == null)
				{
					Log.Error("Text child not found on LOAD_UNLOCKED_BUNDLES_TOGGLE_BUTTON", new object[0]);
					return;
				}
				Text label = textChild.GetComponent<Text>();
				string labelText = "Load All Bundles";
				if (PlayerPrefs.GetInt("Princess_DebugOnlyLoadUnlockedBundles") == 1)
				{
					labelText = "Load Only Unlocked Bundles";
				}
				Debug.LogWarning(labelText);
				label.text = labelText;
			}
		}

		/// <summary>
		/// Empty or non-integer text is ignored, so clearing the field keeps the previously stored
		/// offset. Typing "-3" stores -3.
		/// </summary>
		private void SetDateOffsetAsText(string offset)
		{
			if (string.IsNullOrEmpty(offset))
			{
				return;
			}
			int value = 0;
			if (int.TryParse(offset, out value))
			{
				PlayerPrefs.SetInt("date_offset", value);
			}
		}
	}
}
