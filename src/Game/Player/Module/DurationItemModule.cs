/*
 * Finds the first duration item in game data that is available to the player, wraps it in an
 * instance, and on game start shows a subclass-supplied info screen if the stored show day differs
 * from today's server day. Loading finishes through either IPersistable.Load or the
 * LOADING_GAME_DATA_READY handler added in Attach, and finishedLoading stops the second path from
 * running it again. Subclasses may override how the item is found and wrapped. The last show day
 * is kept as a player scalar keyed by the active item's Uid.
 */
using System.Collections.Generic;

using Boomlagoon.JSON;

using Princess.Game;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player.Module;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;

using P31RestKit;

namespace Princess.Game.Player.Module
{
	public abstract class DurationItemModule : Module<GamePlayer>, IPersistable
	{
		/// <summary>
		/// Id of the GAME_START handler registered in the constructor, kept so that handler can
		/// remove itself after one run.
		/// </summary>
		private int gameStartEventId;
		private bool finishedLoading = false;
		protected DurationItem.Instance activeDurationInstance;

		public DurationItemModule()
		{
			activeDurationInstance = null;

			GameEvents gameEvents = Service.Get<GameEvents>();
			if (gameEvents == null)
			{
				Log.Error("Missing game events");
				return;
			}

			// Registered at construction, before Attach; if GameEvents is missing here, the info
			// screen check never runs.
			gameStartEventId = gameEvents.AddEventHandler(GameEventType.GAME_START, OnGameStartEvent);
		}


		//Interface Persistable

		/// <summary>
		/// Interface Persistable
		/// Load
		/// </summary>
		/// <param name="json">JSON.</param>
		void IPersistable.Load(JSONObject json)
		{
			// Nothing is read from json and Save writes nothing; Load only triggers
			// LoadingComplete.
			if (finishedLoading)
			{
				Log.Error("Load interface called when already loaded");
				return;
			}

			LoadingComplete();
		}

		/// <summary>
		/// Interface Persistable
		/// Save
		/// </summary>
		/// <param name="json">JSON.</param>
		void IPersistable.Save(JSONObject json)
		{
		}

		/// <summary>
		/// Interface Persistable
		/// Init
		/// </summary>
		void IPersistable.Init()
		{
		}

		private string infoScreenShowDateScalar
		{
			// With no active instance the key is only the prefix, but the getter and setter below
			// return early in that case.
			get { return "InfoScreenShowDate-" + (activeDurationInstance == null ? string.Empty : activeDurationInstance.Uid); }
		}

		override public string PersistenceName
		{
			get { return "durationItem"; }
		}

		override public void Attach()
		{
			GameEvents gameEvents = Service.Get<GameEvents>();
			if (gameEvents == null)
			{
				Log.Error("Missing game events");
				return;
			}

			int gameLoadedCallbackId = 0;

			// The lambda captures the local variable, so it sees the id assigned by this call and
			// unregisters itself after its first run.
			gameLoadedCallbackId = gameEvents.AddEventHandler(GameEventType.LOADING_GAME_DATA_READY,
				(args) =>
				{
					if (!finishedLoading)
					{
						LoadingComplete();
					}

					gameEvents.RemoveEventHandler(GameEventType.LOADING_GAME_DATA_READY, gameLoadedCallbackId);
				}
			);
		}

		/// <summary>
		/// Callback when loading has been completed
		/// </summary>
		virtual protected void LoadingComplete()
		{
			// If no item is available, activeDurationInstance stays null and OnGameStartEvent
			// shows nothing.
			DurationItem potentialItem = FindAnyActiveItem();
			if (potentialItem != null)
			{
				activeDurationInstance = CreateItemInstance(potentialItem);
			}

			finishedLoading = true;
		}

		virtual protected DurationItem.Instance CreateItemInstance(DurationItem item)
		{
			return new DurationItem.Instance(item);
		}

		virtual protected DurationItem FindAnyActiveItem()
		{
			return SearchDataForActiveItem<DurationItem>();
		}

		/// <summary>
		/// Searches the data for a <typeparamref name="T"/>DurationItem that is available.
		/// </summary>
		/// <returns>The data for active item.</returns>
		public static T SearchDataForActiveItem<T>() where T : DurationItem
		{
			GameData gameData = Service.Get<GameData>();
			if (gameData == null)
			{
				Log.Error("GameData is null when trying to load daily quests");
				return null;
			}
				
			IEnumerable<T> allItems = gameData.GetItemsByType<T>();

			// Returns the first available item in the order GetItemsByType yields; any later
			// available items are ignored.
			foreach (T item in allItems)
			{
				if (item.IsAvailableToPlayer)
				{
					return item;
				}
			}

			return null;
		}

		private void OnGameStartEvent(params object[] args)
		{
			if (activeDurationInstance != null)
			{
				int lastDate = GetLastInfoScreenShowDate();
				// Casting the OLE Automation date to int keeps only the whole day, e.g. 1234.75
				// becomes 1234, so any time on the same server day compares equal.
				if (lastDate != (int)DateUtils.GetServerDateTime().ToOADate())
				{
					ShowInfoScreen();
				}
			}

			GameEvents gameEvents = Service.Get<GameEvents>();
			if (gameEvents == null)
			{
				Log.Error("Missing game events");
				return;
			}

			gameEvents.RemoveEventHandler(GameEventType.GAME_START, gameStartEventId);
		}

		abstract public void ShowInfoScreen();

		private int GetLastInfoScreenShowDate()
		{
			if (activeDurationInstance == null)
			{
				return 0;
			}

			PlayerData playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				Log.Error("Missing player data");
				return 0;
			}

			return playerData.GetScalar(infoScreenShowDateScalar);
		}

		public void SetLastInfoScreenShowDate()
		{
			if (activeDurationInstance == null)
			{
				return;
			}

			PlayerData playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				Log.Error("Missing player data");
				return;
			}

			// Stores today's whole day number, which makes the check in OnGameStartEvent skip the
			// screen for the rest of that server day.
			playerData.SetScalar(infoScreenShowDateScalar, (int)DateUtils.GetServerDateTime().ToOADate());
		}
	}
}
