/*
 * Shows a confirmation window for a character who is busy with a task, and on confirmation
 * finishes that task and tries to start the tandem moment named by tandemMomentId. Load hides the
 * HUD and hooks the modal result so the HUD can come back later. OnScreenLoaded then fills in the
 * icon, title and description and sets up the buy-or-collect button. While the task is still
 * running, a GameTimeUpdate subscription switches the button to its collect look once the timer
 * reaches zero, and Close removes that subscription. If the tandem moment is accepted, its task
 * uid is added to the ModalResultCookie string list so listeners on the modal result receive it.
 */
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Data.Tables;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
	/// <summary>
	/// Confirm to Speed up and Jump to Tend Segment
	/// </summary>
	public class TandemMomentSpeedUpScreen : ClosableScreen
	{
		private const string PREFAB_PATH = "UI/Prefab/Entity/ui_entity_busy_status";

		private const string CHARACTER_ICON = "character_icon";
		private const string BUSY_TITLE_TEXT = "busy_title_text";
		private const string BUSY_DESC_TEXT = "busy_desc_text";
		public const string  BUY_COLLECT_BUTTON = "busy_entity_buy_button";
		private const string BUSY_BUY_COLLECT_TEXT = "busy_buy_complete_text";
		private const string BUSY_ITEM_BUY_CONTAINER = "busy_item_buy_container";
		private const string BUSY_ITEM_BUY_AMOUNT_TEXT = "busy_item_buy_currency_amount_text";
		private const string TIME_ICON = "time_icon";
		private const string CHECK_ICON = "check_icon";

		/// <summary>
		/// Localization keys resolved through StringData and combined with the owner's name and the
		/// task title.
		/// </summary>
		private const string STRING_TITLE = "ui_tandem_moment_speedup_is_busy";
		private const string STRING_DESCRIPTION = "ui_tandem_moment_speedup_desc";

		private Entity owner = null;

		private Button buyCollectButton = null;
		/// <summary>
		/// Passed to StartTandemMoment after collecting or paying; if it is null or empty, that
		/// call returns false and the cookie is left untouched.
		/// </summary>
		private string tandemMomentId = string.Empty; 
		public TandemMomentSpeedUpScreen(Entity owner, Entity initialSelection, string tandemMomentId)
			: base(PREFAB_PATH, true)
		{
			this.owner = owner;

			if (owner != null)
			{
				owner.CenterCamera();
			}

			this.tandemMomentId = tandemMomentId;

			WillPlayCloseButtonClick = true;
		}

		protected override DepthLayer Layer
		{
			get { return DepthLayer.WINDOW; }
		}

		//
		// OVERRIDE UX SCREEN
		//
		#region Screen
		public override string ScreenTypeName
		{
			get { return "TandemMomentSpeedUpScreen"; }
		}

		public override void Load()
		{
			HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
			if (hud != null)
			{
				hud.PlayHideAnimation();
			}
			
			// Runs when the screen reports its modal result and restores the HUD hidden above,
			// unless shouldShowHudOnClose was cleared first, as the pay-to-finish path does.
			OnModalResult += delegate (object result, object cookie)
			{
				OnFinalizedHudVisablity();
			};
		
			base.Load();
		}

		protected void OnFinalizedHudVisablity()
		{
			HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
			if (hud != null && shouldShowHudOnClose)
			{
				hud.PlayShowAnimation();
			}
		}

		protected override void OnScreenLoaded()
		{
			// Both setups read the owner's modules, so they run before base.OnScreenLoaded.
			SetupBusyTaskInfo();
			SetupBuyCollectButton();
			
			base.OnScreenLoaded();
		}
		#endregion

		private void SetupBusyTaskInfo()
		{
			string characterIcon = string.Empty;
			EntityCharacterModule characterModule = owner.GetModule<EntityCharacterModule>();
			if(characterModule != null)
			{
				Image characterIconImage = GetElement<Image>(CHARACTER_ICON);
				if(characterIconImage != null)
				{
					characterIcon = characterModule.GetCurrentOutfitIcon();
					// The icon path is the character_icons folder plus the current outfit icon
					// name.
					LoadIcon(characterIconImage, "UI/Textures/character_icons/" + characterIcon, true);
				}
				
				Text busyTitleText = GetElement<Text>(BUSY_TITLE_TEXT);
				if (busyTitleText != null)
				{
					string ownerName = characterModule.Item.Name;
					string titleString = Service.Get<StringData>().GetString(STRING_TITLE);
					// Gives the owner name, a space, then the localized title.
					busyTitleText.text = ownerName + " " + titleString;
				}
			}
			
			EntityTaskModule taskModule = owner.GetModule<EntityTaskModule>();
			if(taskModule != null)
			{
				Text busyDescText = GetElement<Text>(BUSY_DESC_TEXT);
				if(busyDescText != null)
				{
					// The task name comes from the owner's CharacterActiveTask, not from
					// ActiveTaskInstance.
					string taskName = taskModule.Owner.CharacterActiveTask.Item.Title;
					string descriptionString = Service.Get<StringData>().GetString(STRING_DESCRIPTION);
					// Gives the localized description, a space, the task title, then a question
					// mark.
					busyDescText.text = descriptionString + " " + taskName + "?";
				}
			}
		}

		/// <summary>
		/// The two states are exact opposites: true shows the collect text and check icon, while
		/// false shows the cost container and time icon.
		/// </summary>
		private void DisplayBuyCollectButton(bool status)
		{
			GameObject busyBuyCompleteText = GetElement(BUSY_BUY_COLLECT_TEXT);
			if (busyBuyCompleteText != null)
			{
				busyBuyCompleteText.SetActive(status);
			}

			GameObject busyItemBuyContainer = GetElement(BUSY_ITEM_BUY_CONTAINER);
			if (busyItemBuyContainer != null)
			{
				busyItemBuyContainer.SetActive(!status);
			}

			GameObject timeIcon = GetElement(TIME_ICON);
			if (timeIcon != null)
			{
				timeIcon.SetActive(!status);
			}

			GameObject checkIcon = GetElement(CHECK_ICON);
			if (checkIcon != null)
			{
				checkIcon.SetActive(status);
			}
		}

		private void SetupBuyCollectButton()
		{
			EntityTaskModule taskModule = owner.GetModule<EntityTaskModule>();
			if(taskModule != null)
			{
				DisplayBuyCollectButton(taskModule.ActiveTaskInstance.HasCompleted);
				if(taskModule.ActiveTaskInstance.HasCompleted == false)
				{
					// The remaining time is truncated to an int before the cost lookup. The cost
					// is a reward string that is parsed into an amount and an item uid, and only
					// the amount is shown.
					string cost = SpeedUpCostTable.GetSpeedUpCost((int)taskModule.ActiveTaskInstance.TaskTimeRemaining);
					string itemUid;
					int amount;
					GameData.ScalarOperation additive;
					GameData.ParseReward(cost, out amount, out itemUid, out additive);
					
					Text buyItemAmountText = GetElement<Text>(BUSY_ITEM_BUY_AMOUNT_TEXT);
					if(buyItemAmountText != null)
					{
						buyItemAmountText.text = amount.ToString();					
					}
					// The timer watch is only subscribed while the task is unfinished, so the
					// display can flip to collect when time runs out.
					SetCheckForCollect();
				}
			}
			
			buyCollectButton = GetElement<Button>(BUY_COLLECT_BUTTON);
			if(buyCollectButton != null)
			{
				buyCollectButton.onClick.AddListener(SpeedUpAndStartTandemMoment);
			}
		}

		/// <summary>
		/// Returns true only when the id is non-empty, the task item exists and is not null, the
		/// partner is free and the destination is not occupied. In that case the task uid is
		/// appended to ModalResultCookie, and the list is created if it was null.
		/// </summary>
		private bool StartTandemMoment(Entity character, string taskId)
		{
			if(string.IsNullOrEmpty(taskId) == false)
			{
				bool shouldAccept = true;
				EndMovingCameraToInWorldCharacter();

				TaskItem taskItem;
				if (!Service.Get<GameData>().TryGetItem<TaskItem>(taskId, out taskItem) || taskItem == null)
				{
					Log.Error("StartTandemMoment - EntityTaskModule Unable to find task uid: {0}", taskId);
					return false;
				}

				// Does partner NOT have a task running
				// Does destination entity NOT have a running task
				shouldAccept = taskItem.PartnerIsFree(character.UID);
				if (shouldAccept)
				{
					shouldAccept = taskItem.DestinationIsNotOccupied(character.UID);
				}
				
				if (shouldAccept)
				{
					if (ModalResultCookie == null)
					{
						ModalResultCookie = new List<string>();
					}
					((List<string>)ModalResultCookie).Add(taskItem.Uid);
					return true;
				}
			}
			return false;
		}

		private void SpeedUpAndStartTandemMoment()
		{
			// The listener is removed first, so further taps cannot trigger a second reward or
			// payment.
			buyCollectButton.onClick.RemoveListener(SpeedUpAndStartTandemMoment);

			EntityTaskModule taskModule = owner.GetModule<EntityTaskModule>();
			if(taskModule != null)
			{
				// A finished task is rewarded directly, with no cost, and the window closes with
				// the HUD shown again.
				if(taskModule.ActiveTaskInstance.HasCompleted)
				{
					taskModule.ActiveTaskInstance.Reward();
					if(StartTandemMoment(owner, tandemMomentId) == false)
					{
					}
					
					if(IsClosed == false)
					{
						Close(null);
					}
				}
				else
				{
					// PayToFinish reports through its return value whether the player could afford
					// the cost. The tandem moment start and the close happen in the callback.
					bool hasOrb = taskModule.ActiveTaskInstance.PayToFinish((bool success) =>
					{
						if(StartTandemMoment(owner, tandemMomentId) == false)
						{
						}
								
						if (IsClosed == false)
						{
							// Keeps the HUD hidden when the modal result handler from Load runs.
							shouldShowHudOnClose = false;
							Close(null);
						}
					});
				
					// If the player cannot afford it, the not-enough screen is shown with the
					// single speed-up cost and the task item uid, and this window closes.
					if (hasOrb == false)
					{
						// The player didnt have enough orbs to buy the task
						List<string> taskCost = new List<string>();
						taskCost.Add(taskModule.ActiveTaskInstance.SpeedUpCost);
						UXUtils.ShowNotEnoughScreen(taskCost.AsReadOnly(), taskModule.ActiveTaskInstance.Item.Uid, true);
						if (IsClosed == false)
						{
							Close(null);
						}
					}
				}
			}
		}

		private void SetCheckForCollect()
		{
			GameEvents ev = Service.Get<GameEvents>();
			// Removed again by EndCheckForCollect, either when the timer ends or on Close.
			ev.GameTimeUpdate += CheckForCollect;
			
			//Check Once immediately
			CheckForCollect(ev.GameTime);
		}

		private void EndCheckForCollect()
		{
			GameEvents ev = Service.Get<GameEvents>();
			// Close calls this even when the timer watch was never subscribed.
			ev.GameTimeUpdate -= CheckForCollect;
		}
		
		/// <summary>
		/// Runs on each game time update. Once the remaining time is zero or less, it refreshes the
		/// display from HasCompleted and unsubscribes, so it is not checked again even if
		/// HasCompleted is still false at that point.
		/// </summary>
		public void CheckForCollect(float gameTime)
		{
			EntityTaskModule taskModule = owner.GetModule<EntityTaskModule>();
			if(taskModule != null)
			{
				float timeRemaining = taskModule.ActiveTaskInstance.TaskTimeRemaining;
				if(timeRemaining <= 0.0f)
				{
					DisplayBuyCollectButton(taskModule.ActiveTaskInstance.HasCompleted);
					EndCheckForCollect();
				}
			}
		}
		
		#region IModalCloseListener implementation

		/// <summary>
		/// Unsubscribes before the base close so a closed screen receives no more timer updates.
		/// </summary>
		public override void Close(object modalResult)
		{
			EndCheckForCollect();
		
			base.Close(modalResult);
		}
		#endregion
	}
}
