/*
 * Runs the local player's side of the game. It tracks a mode (intro, loading, playing, placing),
 * loads player scalars, age and locations from save data, and drives the entity edit and placement
 * flow. The constructor registers PlayerData, loads client settings, and subscribes to user input
 * and two game events; Dispose undoes these subscriptions. A purchase or storage placement creates
 * an entity asynchronously and then enters BeginEditMode; taps while editing go through
 * TryEndEdit, which either ends editing or moves it to another entity. EntityEditModeData carries
 * the edit target and its flags between these calls, and LocationData keeps locations by name,
 * filled from save data and base data files.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Boomlagoon.JSON;
using P31RestKit;

using Princess.Game.Asset;
using Princess.Game.BILogging;
using Princess.Game.BiGames;
using Princess.Game.Controllers.GameStates;
using Princess.Game.Cameras;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Platform;
using Princess.Game.Player.Module;
using Princess.Game.Server;
using Princess.Game.Server.Veltanor;
using Princess.Game.UserInput;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Plugin.IAP;
using Princess.Plugin.MoPub;
using Princess.Plugin.Notification;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.GUI;
using Princess.Utils.Json;

namespace Princess.Game.Player
{
	/// <summary>
	/// Acts as the container for the player modules added in AttachModules. Edit state is split
	/// between Mode and the entity input listener, and the edit methods keep the two in step.
	/// </summary>
	public class GamePlayer : ModuleContainer<GamePlayer>, IDisposable, IUserInputObserver, IDebugGUI
	{
		/// <summary>
		/// Placing means an edit is active. Loading is set while travelling and during in-game
		/// asset loading, and Playing is restored afterwards.
		/// </summary>
		public enum PlayerMode : int
		{
			Intro = 0,
			Loading,
			Playing,
			Placing
		}
		
		/// <summary>
		/// This is the instance handed to Service.Set in the constructor. LoadPlayerData uses this
		/// field, while most other methods look PlayerData up through Service.Get.
		/// </summary>
		private PlayerData playerData;

		public GamePlayer.PlayerMode Mode;

		public string PlayerId { get; set; }

		public JSONObject PendingPlayerData { get; set; }
		
		public IContextMenuContainer ContextMenuTarget { get; set; }
		
		/// <summary>
		/// Null when there is no listener or nothing is being edited.
		/// </summary>
		public Entity EditTarget
		{
			get
			{
				return entityInputListener != null ? entityInputListener.EditTarget : null;
			}
		}
		
		/// <summary>
		/// Purchased placement is allowed only in Playing mode with no current edit target.
		/// </summary>
		public bool CanEditTarget
		{
			get
			{
				return EditTarget == null && Mode == PlayerMode.Playing;
			}
		}
		
		public bool IsEditMode
		{
			get
			{
				return Mode == PlayerMode.Placing;
			}
		}
		
		/// <summary>
		/// Parsed from the save data's "age" field. It is compared with the welcome package minimum
		/// age and passed to ad eligibility; debug quick start forces it to 99.
		/// </summary>
		public int Age { get; set; }
		
		private EntityInputListener entityInputListener;
		
		/// <summary>
		/// These hold the handler ids returned by AddEventHandler so that Dispose can remove
		/// exactly these handlers.
		/// </summary>
		private int gameStartEventId;
		private int gameDataReadyEventId;

		/// <summary>
		/// Created at game start and disposed in Dispose. TryEndEdit calls IsEqualTo on it without
		/// a null check, so it must exist before edit taps are handled.
		/// </summary>
		public FootprintObject	FootprintObject;

		public GamePlayer()
		{
			playerData = Service.Set(new PlayerData());

			InitializeClientSettings();

			entityInputListener = new EntityInputListener();
			Mode = PlayerMode.Intro;

			// Register for user input.
			UserInputManager userInputManager = Service.Get<UserInputManager>();
			// If the input manager isn't registered yet, the player never receives input
			// callbacks.
			if (userInputManager != null) userInputManager.RegisterObserver(this);

			gameStartEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.GAME_START, GameStartEventCallback);
			gameDataReadyEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOADING_GAME_DATA_READY, GameDataReadyEventCallback);
		}

		#region IDebugGUI

		string IDebugGUI.DisplayName { get { return "Player"; } }

		/// <summary>
		/// The logging toggle writes its result straight back to Log.Enabled. The final unqualified
		/// DrawGUI call cannot refer to this explicit interface member, so it runs another DrawGUI
		/// member available on the class.
		/// </summary>
		void IDebugGUI.DrawGUI()
		{
			DebugGUI.Field("PlayerId", PlayerId != null ? PlayerId : "null");
			DebugGUI.Field("Mode", Mode.ToString());
			DebugGUI.Field("Edit Target", EditTarget != null ? EditTarget.UID : "none");
			DebugGUI.ToggleField("Can Edit Target", CanEditTarget);
			DebugGUI.ToggleField("Should End Edit", entityInputListener.ShouldEndEdit);
			Log.Enabled = DebugGUI.ToggleField("Logging Enabled", Log.Enabled);
			DrawGUI();
		}

		#endregion

		/// <summary>
		/// Restores client settings from the current save data. If the service is missing, it logs
		/// the problem and skips loading.
		/// </summary>
		private void InitializeClientSettings()
		{
			var clientSettings = Service.Get<ClientSettings>();
			if (clientSettings == null)
			{
				Log.Error("GamePlayer: Client Settings null!");
				return;
			}
			(clientSettings as IPersistable).Load(Service.Get<SaveDataManager>().SaveData);
		}

		#region Events Callback

		/// <summary>
		/// Only used for debug quick start. It clears the suppress and HUD-disabled flags, resets
		/// tutorial_complete, and sets level 14, xp 15000 and Age 99, so the later age and level
		/// checks see an unlocked player.
		/// </summary>
		private void GameDataReadyEventCallback(object[] args)
		{

			if (Service.Get<ICore>().DebugQuickStart)
			{
				Service.Get<PlayerData>().SetScalar("suppress_wander", 0);
				Service.Get<PlayerData>().SetScalar("suppress_building_collect_indicators", 0);
				Service.Get<PlayerData>().SetScalar("suppress_doobers", 0);
				Service.Get<PlayerData>().SetScalar("hud_btn_hard_disabled", 0);
				Service.Get<PlayerData>().SetScalar("hud_btn_market_disabled", 0);
				Service.Get<PlayerData>().SetScalar("hud_btn_quest_disabled", 0);
				Service.Get<PlayerData>().SetScalar("hud_btn_settings_disabled", 0);
				Service.Get<PlayerData>().SetScalar("hud_btn_soft_disabled", 0);
				Service.Get<PlayerData>().SetScalar("hud_btn_task_disabled", 0);
				Service.Get<PlayerData>().SetScalar("tutorial_complete", 0);
				Service.Get<PlayerData>().SetScalar("hud_btn_exp_disabled", 0);
				Service.Get<PlayerData>().SetScalar("level", 14);
				Service.Get<PlayerData>().SetScalar("xp", 15000);
				Service.Get<GamePlayer>().Age = 99;
			}
		}

		/// <summary>
		/// Starts the game, then in quick start closes any open LevelUpScreen.
		/// </summary>
		private void GameStartEventCallback(object[] args)
		{
			StartGame(null, null);

			if (Service.Get<ICore>().DebugQuickStart)
			{
				LevelUpScreen screen = Service.Get<ScreenManager>().GetScreen<LevelUpScreen>();
				if (screen != null)
					screen.Close();
			}
		}

		#endregion

		/// <summary>
		/// Shows the story menu only when every ContentGroupItem uid has a scalar value of 0. After
		/// that it runs the welcome package check and creates the footprint object.
		/// </summary>
		private void StartGame(object result, object cookie)
		{
			bool playedStories = false;
			var storiesCompleted = Service.Get<GameData>().GetItemsByType<ContentGroupItem>();
			foreach (var item in storiesCompleted)
			{
				if (Service.Get<PlayerData>().GetScalar(item.Uid) != 0)
				{
					playedStories = true;
					break;
				}
				
			}
			if (!playedStories)
				StoryMenuScreen.Show(false);

			CheckForWelcomePackage();
			CreateFootprintObject();
		}

		/// <summary>
		/// Each failed lookup returns silently or with a warning. Players below the minimum age are
		/// marked as seen, so they are never checked again. Example: with a minimum age of 13 and
		/// Age 10, welcome_package_seen becomes 1. A player below the unlock level returns without
		/// the flag, so the check runs again on the next game start.
		/// </summary>
		private void CheckForWelcomePackage()
		{
			var playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				return;
			}

			int hasSeenWelcomePackage = playerData.GetScalar("welcome_package_seen");
			if (hasSeenWelcomePackage > 0)
			{
				// Already seen.
				return;
			}

			var gameData = Service.Get<GameData>();
			if (gameData == null)
			{
				return;
			}

			ConstantItem unlockLevelItem;
			if (!gameData.TryGetItem("WELCOME_PACKAGE_UNLOCK_LEVEL", out unlockLevelItem))
			{
				Log.Warning("Cannot find unlock level constant for Welcome Package");
				return;
			}

			ConstantItem ageItem;
			if (!gameData.TryGetItem("WELCOME_PACKAGE_MINIMUM_AGE", out ageItem))
			{
				Log.Warning("Cannot find age requirement for Welcome Package");
				return;
			}

			if (Age < ageItem.IntValue)
			{
				playerData.SetScalar("welcome_package_seen", 1, null, true, false);
				return;
			}

			int playerLevel = playerData.GetScalar("level");

			if (playerLevel >= unlockLevelItem.IntValue)
			{
				var iapController = Service.Get<IAPController>();
				if (iapController == null)
				{
					Log.Warning("Cannot find IAP Controller, skipping welcome package screen");
					return;
				}

				if (!iapController.IsInitializationComplete)
				{
					// IAP products are not ready yet, so the screen is deferred until the
					// products-received callback reports its result.
					iapController.RegisterProductsReceivedCallback(ShowWelcomePackageScreen);
				}
				else
				{
					ShowWelcomePackageScreen(true, string.Empty);
				}
			}
		}

		/// <summary>
		/// Unregisters itself after loading the screen, so a deferred registration shows the screen
		/// only once.
		/// </summary>
		private void ShowWelcomePackageScreen(bool wasSuccessful, string errorMessage)
		{
			if (!wasSuccessful)
			{
				Log.Warning("Failed to retrieve products list, skipping welcome package screen: {0}", errorMessage);
				return;
			}

			WelcomePackageScreen screen = new WelcomePackageScreen();
			screen.Load();

            var iapController = Service.Get<IAPController>();
            if (iapController != null)
            {
                iapController.UnRegisterProductsReceivedCallback(ShowWelcomePackageScreen);
            }
		}

		public void CreateFootprintObject()
		{
			this.FootprintObject = new FootprintObject(null);
		}

		/// <summary>
		/// LoadInstancePersistence removes the tutorial module and loads module state, so it
		/// expects these modules to be attached first.
		/// </summary>
		public void AttachModules()
		{
			AddModule<QuestModule>();
			AddModule<CharacterModule>();
			AddModule<TaskModule>();
			AddModule<Module.TutorialModule.TutorialModule>();
			AddModule<DailyQuestModule>();
			AddModule<WorldEventModule>();
			AddModule<SaleModule>();
			AddModule<SpawnerModule>();
			AddModule<RateAppModule>();
			AddModule<StorageModule>();
		}

		/// <summary>
		/// Returning true means creation was requested, not that the entity was placed, because the
		/// entity arrives later in the callback. Storage items spawn from StorageUid at the tile
		/// under the camera aim, and the callback adds the flags that decide whether placing
		/// removes the item from storage or charges for it.
		/// </summary>
		public bool BeginPurchasedEntityPlacement(EntityItem item, EntityEditFlags flags = EntityEditFlags.None)
		{
			if (item == null) return false;

			if (!CanEditTarget) return false;
			LocationCamera locCam = Service.Get<LocationCamera>();
			string entityUid = item.Uid;
			if (item.InStorage)
			{
				entityUid = item.StorageUid;
			}

			Service.Get<Location>().CreateEntityFromMarketplace(entityUid, GameWorld.GetTilePosition(locCam.AimTarget),
				(ent) =>
				{
					if (ent == null)
					{
						Log.Error("Failed to create entity {0} for marketplace purchase.", entityUid);
						return;
					}

					flags |= EntityEditFlags.ShowPlacementPrefab;
					flags |= EntityEditFlags.DropOnEnter;

					if (item.InStorage)
					{
						var locService = Service.Get<Princess.Game.World.Location>();
						if (locService != null)
						{
							// A stored entity with no server instance id gets a new one from the
							// location before placement.
							if (ent.ServerInstanceId == 0)
							{
								ent.UpdateServerInstanceId(locService.GetServerEntityIdForNewEntity());
							}
						}
						flags |= EntityEditFlags.RemoveFromStorageOnPlace;
					}
					else
					{
						flags |= EntityEditFlags.PurchaseOnPlace;
					}

					EntityEditModeData editData = new EntityEditModeData(ent, Vector2.zero,
						locCam.AimTarget, flags);
					// Passes false so the HUD stays visible during marketplace placement.
					this.BeginEditMode(editData, false);
				}
			);

			return true;
		}

		/// <summary>
		/// Does nothing unless Mode is Playing. Mode must become Placing and the listener must
		/// start editing before EditTarget is read for its placement module. After that it fires
		/// EDIT_MODE true.
		/// </summary>
		public void BeginEditMode(EntityEditModeData data, bool hideHud = true)
		{
			if (this.Mode != PlayerMode.Playing) return;
			
			this.Mode = PlayerMode.Placing;
			entityInputListener.BeginEditMode(data);
			EntityPlacementModule placementModule = EditTarget.GetModule<EntityPlacementModule>();
			
			if (placementModule != null)
			{
				placementModule.EnterPlacementMode(data);
			}
			
			#region FTUE completion actions

			Service.Get<GameEvents>().FireEvent(GameEventType.EDIT_MODE, true);
			#endregion
			
			if (hideHud)
			{
				HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
				
				if (hud != null)
				{
					hud.PlayHideAnimation();
				}
			}
		}
		
		/// <summary>
		/// Reverses BeginEditMode. It restores Playing, lets the placement module exit with the
		/// success value, ends the listener's edit, fires EDIT_MODE false with success, optionally
		/// shows the HUD, and finally shows the next queued screen.
		/// </summary>
		public void EndEditMode(bool success = true, bool showHud = true)
		{
			if (Mode != PlayerMode.Placing)
				return;

			this.Mode = PlayerMode.Playing;

			if (EditTarget != null)
			{
				EntityPlacementModule placementModule = EditTarget.GetModule<EntityPlacementModule>();
				
				if (placementModule != null)
				{
					EditTarget.GetModule<EntityPlacementModule>().ExitPlacementMode(success);
				}
			}

			entityInputListener.EndEditMode(success);
			Service.Get<GameEvents>().FireEvent(GameEventType.EDIT_MODE, false, success);
			
			if (showHud)
			{
				HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
				
				if (hud != null)
				{
					hud.PlayShowAnimation();
				}
			}

			var screenManager = Service.Get<ScreenManager>();
			if (screenManager != null)
			{
				screenManager.PopNextScreenInQueue(true);
			}
		}
		
		/// <summary>
		/// Returns false to keep editing when: there is no target; the active tutorial segment
		/// forbids advanced edit; the tap hit the target itself or the footprint; or the flags
		/// argument includes PurchaseOnPlace. A tap on nothing ends editing only when
		/// noHitShouldEnd is true. A tap on another moveable entity ends the current edit and
		/// starts one on that entity.
		/// </summary>
		public bool TryEndEdit(GameObject target, Vector2 screenPosition, Vector3 groundPosition, 
		                       bool noHitShouldEnd = true, EntityEditFlags flags = EntityEditFlags.EditInPlace)
		{
			if (EditTarget == null) return false;
		    Module.TutorialModule.TutorialModule tut = this.GetModule<Module.TutorialModule.TutorialModule>();
            if (tut != null && tut.ActiveSegment != null && !tut.ActiveSegment.AllowAdvancedEditMode)
		    {
                return false;
		    }

			GameObject root = Service.Get<Location>().GetEntityRoot(target);
			
			if (root != null && root.GetInstanceID() == EditTarget.InstanceId)
				return false;

            if (this.FootprintObject.IsEqualTo(root) == true)
            {
                return false;
            }

			if (flags.IsSetInt(EntityEditFlags.PurchaseOnPlace))
				return false;
			
			EntityPlacementModule placementModule = EditTarget.GetModule<EntityPlacementModule>();
			
			if (root == null) // didn't hit anything
			{
				if (noHitShouldEnd) // if we're supposed to exit with no hit then just end the placement
				{
					// The edit succeeds only if a placement module exists and reports a valid
					// placement.
					EndEditMode(placementModule != null ? placementModule.IsPlacementValid : false);
					return true;
				}
				
				return false;
			}
			
			Entity newEntity = Service.Get<Location>().GetEntity(root.GetInstanceID());
			
			bool canEdit = newEntity != null && newEntity != EditTarget && newEntity.Moveable;
			// Passing !canEdit as showHud keeps the HUD hidden when editing moves straight to
			// another entity. Example: tapping a moveable house gives canEdit true, so the HUD
			// stays hidden.
			EndEditMode(placementModule != null ? placementModule.IsPlacementValid : false, !canEdit);
			
			if (canEdit)
			{
				// Entities tagged @NOSTORE are edited without the CanStore flag.
				if (!newEntity.HasTag("@NOSTORE"))
				{
					flags |= EntityEditFlags.CanStore;
				}
				
				BeginEditMode(new EntityEditModeData(newEntity, screenPosition, groundPosition, flags), false);
			}
			
			return true;
		}
		
		/// <summary>
		/// Any returns true for every player; all other phases require the tutorial to be complete.
		/// </summary>
		public static bool HasPlayerReachedGamePhase(GamePhase gamePhase)
		{
			if (gamePhase == GamePhase.Any) return true;
			return PlayerData.IsTutorialComplete;
		}
		
		/// <summary>
		/// Unity runs a started coroutine only up to its first yield, so Mode goes back to Playing
		/// before the location has finished loading.
		/// </summary>
		public void Travel(string destination, Utils.State.IState nextState = null, bool useTravelState = true)
		{			
			Mode = PlayerMode.Loading;

			if (useTravelState)
			{
				Service.Get<GameStateMachine>().SetState(new TravelState());
			}

			Service.Get<GameEvents>().StartCoroutine(Service.Get<GameWorld>().SetCurrentLocation(destination, nextState));
			Mode = PlayerMode.Playing;
		}
		
		/// <summary>
		/// Bundles are prioritised on every call. The state switch to InGameLoadingState happens
		/// only from HomeState while assets are NOT_LOADED, and OnInGameLoadingComplete then
		/// restores Playing.
		/// </summary>
		public void LoadInGameAssets(string priorityContentGroupUid = "")
		{
			AssetManager am = Service.Get<AssetManager>();
			
			if (am == null)
			{
				Log.Error("Missing asset manager");
				return;
			}

			am.PrioritizeBundles(priorityContentGroupUid);

			if (Service.Get<GameStateMachine>() == null)
			{
				Log.Error("Missing game state machine");
				return;
			}

			//Do not load big asset bundles while gameplay
			if (Service.Get<GameStateMachine>().CurrentState is HomeState && am.LoadState == Princess.Game.Asset.Loader.AssetLoadState.NOT_LOADED)
			{
				Mode = PlayerMode.Loading;
				Service.Get<GameStateMachine>().SetState(new InGameLoadingState(OnInGameLoadingComplete));
			}
      
		}
		
		protected void OnInGameLoadingComplete()
		{
			Mode = PlayerMode.Playing;
		}
		
		/// <summary>
		/// Returns null on success and an error message only when save data is missing. The
		/// simulation server path applies default scalars and skips save data entirely.
		/// </summary>
		public string LoadPlayerData()
		{
			IServerAPI api = Service.Get<global::Princess.Game.Server.Veltanor.IServerAPI>();
			// PlayerId is set before PLAYER_ID_SET fires, so handlers can read it.
			PlayerId = api.PlayerId;
		
			GameEvents events = Service.Get<GameEvents>();
			if (events != null)
			{
				events.FireEvent(GameEventType.PLAYER_ID_SET, null);
			}
			
			if (api is ServerAPISimulation)
			{
				playerData.ApplyDefaultScalarValues();
				SendAdManagerEligibilityValues();
				AdManager ad = Service.Get<AdManager>();
				if (ad == null)
				{
					Log.Error("Missing ad manager");
					return null;
				}
				ad.ResetVideoAdLimits();

				if (events != null)
				{
					events.FireEvent(GameEventType.LOADING_PLAYER_SCALARS_READY);
				}

				return null;
			}
			
			// Otherwise load saved data (if any)
			var jsonData = Service.Get<SaveDataManager>().SaveData;
			
			if (jsonData == null)
			{
				return "Attempting to load data from save data but data is null";
			}
            Age = parseAge((string)jsonData["age"]);

			bool hasPlayedBefore = false;
			// A missing isNewPlayer key counts as a new player, so saved scalars are not loaded.
			if (jsonData.ContainsKey("isNewPlayer"))
			{
				hasPlayedBefore = !(bool)jsonData["isNewPlayer"];
			}

			if (hasPlayedBefore)
			{
				(playerData as IPersistable).Load(jsonData);
			}

			if (events != null)
			{
				events.FireEvent(GameEventType.LOADING_PLAYER_SCALARS_READY);
			}
			
			// Load locations
			if (jsonData.ContainsKey("locations"))
				Service.Get<GameWorld>().LoadLocationData(jsonData);

			if (hasPlayedBefore)
			{
				int notificationState = playerData.GetScalar("player_notification_state");

				// Returning players with notification state 0 are moved to 1; new players start at
				// 2.
				if (notificationState == 0)
				{
					playerData.SetScalar("player_notification_state", 1, null, true, false);
				}
            }
            else
            {
                playerData.SetScalar("player_notification_state", 2, null, true, false);
            }

			// when new users launch the game for the first time, send the default element counts for scalars
			// that use Transactions to establish their current value.
			if (!hasPlayedBefore)
			{
				// These report the default "hard" and "soft" currency amounts as login
				// transactions.
				int hardItemDefaultAmount = Service.Get<GameData>().GetItem<PlayerScalarItem>("hard").defaultAmount;
				Service.Get<BI>().SendInAppCurrencyAction(
					"hard", 
					hardItemDefaultAmount, 
					"login", 
					1, 
					string.Empty, 
					"login", 
					"consumable", 
					hardItemDefaultAmount);

				int softItemDefaultAmount = Service.Get<GameData>().GetItem<PlayerScalarItem>("soft").defaultAmount;
				Service.Get<BI>().SendInAppCurrencyAction(
					"soft", 
					softItemDefaultAmount, 
					"login", 
					1, 
					string.Empty, 
					"login", 
					"consumable", 
					softItemDefaultAmount);
			}

			// Runs after scalars are loaded, so the level and is_payer values come from the save.
			SendAdManagerEligibilityValues();
			
			if (!hasPlayedBefore)
			{
				// This is a new player so reset the counts.
				AdManager ad = Service.Get<AdManager>();
				if (ad == null)
				{
					Log.Error("Missing ad manager");
					return null;
				}
				ad.ResetVideoAdLimits();
			}
			
			return null;
		}

		/// <summary>
		/// Falls back to level 0, non-payer and "en" when PlayerData or ClientSettings is missing.
		/// With no AdManager it does nothing.
		/// </summary>
		private void SendAdManagerEligibilityValues()
		{
			AdManager ad = Service.Get<AdManager>();
			if (ad == null)
			{
				return;
			}
			
			int playerLevel = 0;
			bool isPayer = false;
			PlayerData player = Service.Get<PlayerData>();
			if (player != null)
			{
				playerLevel = player.GetScalar("level");
				isPayer = player.GetScalar("is_payer") == 0 ? false : true;
			}

			string language = "en";
			ClientSettings clientSettings = Service.Get<ClientSettings>();
			if (clientSettings != null)
			{
				language = clientSettings.GetLanguage();
			}

			ad.SetVideoAdEligibility(Age, playerLevel, isPayer, language);
		}

        /// <summary>
        /// Removes every non-digit before parsing. Example: "25 yrs" becomes "25", which gives 25.
        /// A string with no digits becomes empty, and int.TryParse then writes 0 over the Age seed.
        /// Null or empty input returns 0.
        /// </summary>
        public int parseAge(string age)
        {
            if (string.IsNullOrEmpty(age))
            {
                return 0;
            }

            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^0-9]");
            age = rgx.Replace(age, string.Empty);

            int ageInt = Age;
            int.TryParse(age, out ageInt);
            return ageInt;
        }

		/// <summary>
		/// The tutorial module is removed before module persistence loads, so a completed tutorial
		/// loads no tutorial state.
		/// </summary>
		public void LoadInstancePersistence()
		{
			//load modules
			if (PlayerData.IsTutorialComplete)
			{
				RemoveModule<Module.TutorialModule.TutorialModule>();
			}
			JSONObject jsonData = Service.Get<SaveDataManager>().SaveData;
			LoadModulesFromPersistence(jsonData);
		}

		/// <summary>
		/// Keeps the context menu open only while input stays on the same instance.
		/// </summary>
		private void CheckClearContextMenu(int instanceId)
		{
			if (this.ContextMenuTarget != null && instanceId != this.ContextMenuTarget.InstanceId)
				this.ContextMenuTarget.ClearContextMenu(false);
		}
		
		/// <summary>
		/// Only touch id 0 with a target is checked. The target's parent is treated as the entity
		/// or chunk root, and a parentless target throws. Input is never eaten.
		/// </summary>
		public EatResponse OnPress(int id, GameObject target, Vector2 screenPosition, Vector3 groundPosition)
		{
			if (id == 0 && target != null) // touch id is always 0
			{
				if (target.transform.parent == null)
				{
					throw new InvalidOperationException("Target object is not a valid Entity or Chunk");
				}
				else
				{
					GameObject parentObject = target.transform.parent.gameObject;
					int instanceId = parentObject.GetInstanceID();

					if (this.ContextMenuTarget != null && instanceId != this.ContextMenuTarget.InstanceId)
						this.ContextMenuTarget.ClearContextMenu(false);
				}
			}
			
			return EatResponse.NotEaten;
		}
		
		/// <summary>
		/// Any drag closes the open context menu.
		/// </summary>
		public EatResponse OnDrag(int id, Vector2 screenPosition, Vector3 groundPosition)
		{
			if (this.ContextMenuTarget != null)
				this.ContextMenuTarget.ClearContextMenu(false);

			return EatResponse.NotEaten;
		}
		
		public EatResponse OnHold(int id, float holdTime, Vector2 screenPosition, Vector3 groundPosition)
		{
			return EatResponse.NotEaten;
		}

		public EatResponse OnRelease(int id, GameObject target, Vector3 hitPoint, Vector2 screenPosition, Vector3 groundPosition)
		{
			if (id != 0)
				return EatResponse.NotEaten;
			
			return EatResponse.NotEaten;
		}
		
		public EatResponse OnZoom(int id, float delta)
		{
			return EatResponse.NotEaten;
		}

		#region IDisposable

		/// <summary>
		/// Mirrors the constructor's registrations and releases the footprint object.
		/// </summary>
		public void Dispose()
		{
			Service.Get<GameEvents>().RemoveEventHandler(GameEventType.GAME_START, gameStartEventId);
			Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOADING_GAME_DATA_READY, gameDataReadyEventId);

			// Unregister for user input.
			UserInputManager userInputManager = Service.Get<UserInputManager>();
			if (userInputManager != null) userInputManager.UnregisterObserver(this);

			if (this.FootprintObject != null)
			{
				this.FootprintObject.Dispose();
				this.FootprintObject = null;
			}
		}

		#endregion
	}

	/// <summary>
	/// Passed to BeginEditMode and the placement module. It holds the touch positions where editing
	/// began and the flags that control storing, purchasing and drop behaviour.
	/// </summary>
	public class EntityEditModeData
	{
		public Entity Target;
		public Vector2 TouchScreenPosition;
		public Vector3 TouchGroundPosition;
		public EntityEditFlags Flags;

		public EntityEditModeData(Entity target, Vector2 screenPos, Vector3 groundPos, EntityEditFlags flags = EntityEditFlags.None)
		{
			this.Target = target;
			this.TouchScreenPosition = screenPos;
			this.TouchGroundPosition = groundPos;
			this.Flags = flags;
		}

		public bool HasFlag(EntityEditFlags flag)
		{
			return Flags.IsSetInt(flag);
		}
	}
	
    public class LocationData : IPersistable
    {
	    private Dictionary<string, Location> locations;

	    public LocationData()
		{
			locations = new Dictionary<string, Location>();
		}

		/// <summary>
		/// Writes each location's own serialised form into one "locations" array.
		/// </summary>
		void IPersistable.Save(JSONObject json)
		{
			JSONArray ary = new JSONArray();
			foreach(KeyValuePair<string, Location> kvp in locations)
			{
				JSONObject locJson = new JSONObject();
				(kvp.Value as IPersistable).Save(locJson);
				ary.Add(locJson);
			}
			json["locations"] = ary;
		}

		/// <summary>
		/// Restores each saved location under its name; base data is added later by
		/// LoadFromBaseData, which refills the same Location.
		/// </summary>
		void IPersistable.Load(JSONObject json)
		{
			// If "locations" yields null, the loop is skipped and nothing loads.
			JSONArray ary = (JSONArray)json["locations"];
			for (int i = 0; ary != null && i < ary.Length; i++)
			{
				JSONObject locJson = (JSONObject)ary[i];
				// An existing location with the same key is refilled instead of replaced, and the
				// result is stored under the location's Name.
				Location loc = GetLocation((string)locJson["key"]) ?? new Location();
				(loc as IPersistable).Load(locJson);
				locations[loc.Name] = loc;
			}
		}

		void IPersistable.Init()
		{

		}
		
		public Location GetLocation(string name)
		{
			Location loc = null;
			locations.TryGetValue(name, out loc);
			
			return loc;
		}

		/// <summary>
		/// A coroutine that loads a location's base JSON. Unknown names abort with an error, except
		/// one name that continues without a LocationItem. The file loads asynchronously, and
		/// FromJson fills the existing or a new Location stored under the requested name.
		/// </summary>
		public System.Collections.IEnumerator LoadFromBaseData(string name)
		{
			// Load base data first
			string locFile = string.Format("Design/Data/Locations/{0}", name);
			
			LocationItem loc = null;
			Service.Get<GameData>().TryGetItem(name, out loc);
			
			if (loc == null && name != "loc_fairytales_stressed_out")
			{
				Log.Error("Request travel to unknown location: {0}", name);
				yield break;
			}
			
			bool loadingJson = true;
			JSONObject json = null;

			JsonUtils.LoadJsonAsset(locFile, (JSONObject data) =>
			                        {
				json = data;
				loadingJson = false;
				// The asset is released as soon as its JSON has been taken.
				Service.Get<AssetManager>().UnloadAsset(locFile, true);
			});
			
			// Polls once per frame until the load callback clears loadingJson.
			while(loadingJson)
				yield return new WaitForEndOfFrame();
			
			if (json == null)
			{
				Log.Error("Unable to load location data file: Locations/{0}", name);
				yield break;
			}
			
			Location playerLoc = GetLocation(name);
			
			if (playerLoc == null)
			{
				playerLoc = new Location();
			}
			
			(playerLoc as IJsonSerializable).FromJson(json);
			locations[name] = playerLoc;
		}
    }
}
