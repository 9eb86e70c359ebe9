/*
 * Decides when to show the rate-this-app screen. Attach waits for one GAME_START and, if the
 * tutorial is not done yet, for the first "tutorial_complete" scalar update, then runs
 * CheckForRateThisApp. That check reads major and minor numbers from the version string. If a due
 * time is stored it hands over to CheckTime; if none is stored and the last shown version differs,
 * it calls ScheduleRateAppScreen. Scheduling either shows the screen at once or stores a due time
 * in "rateAppTimeStamp", and the screen's result records the version so the same major and minor
 * pair is not offered again.
 */
using System;
using Princess.Game.Events;
using Princess.Plugin.IGNReviewer;
using Princess.Game.UX.Screens;
using Princess.Game.Server.Veltanor;
using Princess.Game.Data;
using Princess.Game.UX;
using Princess.Game.Data.Items;
using Princess.Game.BILogging;
using Princess.Utils;
using Diagnostics = Princess.Utils.Diagnostics;

namespace Princess.Game.Player.Module
{
	public class RateAppModule : Princess.Utils.Module<GamePlayer>
	{

		/// <summary>
		/// Set by CheckForRateThisApp and written to player scalars when the screen returns a
		/// result; both stay 0 until that check has run.
		/// </summary>
		int currentMajorVersion = 0;
		int currentMinorVersion = 0;

		int loadingGameDataListenerId = 0;

		public RateAppModule()
		{
		}

		public override void Attach()
		{
			GameEvents gameEvents = Service.Get<GameEvents>();
			if (gameEvents == null)
			{
				return;
			}

			// The handler unregisters itself before doing anything, so the check starts once per
			// Attach even if GAME_START fires again.
			loadingGameDataListenerId = gameEvents.AddEventHandler(GameEventType.GAME_START, delegate(object[] args) {
				gameEvents.RemoveEventHandler(GameEventType.GAME_START, loadingGameDataListenerId);
				if (!PlayerData.IsTutorialComplete)
				{
					PlayerData playerData = Service.Get<PlayerData>();
					if (playerData != null)
					{
						// Only the first change of the scalar matters, so the binding is removed
						// by its bindId before the check runs.
						playerData.RegisterScalarUpdate("tutorial_complete", (oldValue, newValue, updateUid, bindId) => {
							playerData.UnregisterScalarUpdate(bindId);
							CheckForRateThisApp();
						});
					}
				}
				else
				{
					CheckForRateThisApp();
				}
			});
		}		

		void CheckForRateThisApp()
		{
			PlayerData playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				return;
			}
			string version = "1.9.3.231979";
			// Splitting "1.9.3.231979" on dots gives four parts, so major becomes 1 and minor
			// becomes 9; the other parts are ignored.
			string[] versionArray = version.Split(new char[]{ '.', '-'} );
			if (versionArray.Length < 2)
			{
				Diagnostics.Log.Warning("Version number doesn't seem to be in the correct format, skipping the Rate App");
				return;
			}
			this.currentMajorVersion = Convert.ToInt32(versionArray[0]);
			this.currentMinorVersion = Convert.ToInt32(versionArray[1]);


			// A nonzero value means a showing is already scheduled, and the version comparison is
			// skipped until CheckTime clears it.
			int nextShowTimeStamp = playerData.GetScalar("rateAppTimeStamp");
			if (nextShowTimeStamp != 0)
			{
				// time to show the next time.
				CheckTime(nextShowTimeStamp);
			}
			else
			{
				int lastVersionMinorShown = playerData.GetScalar("rateAppShownMinorVersion");
				int lastVersionMajorShown = playerData.GetScalar("rateAppShownMajorVersion");	
				// Schedules when nothing has been recorded yet or when either recorded number
				// differs from the current one, for example a stored 1.8 against 1.9.
				if ( ((lastVersionMajorShown == 0) && (lastVersionMinorShown == 0)) ||
				     ((lastVersionMinorShown != currentMinorVersion) ||
				 	  (lastVersionMajorShown != currentMajorVersion))
				   )
				{
					this.ScheduleRateAppScreen ();
				}
			}
		}

		void CheckTime(int nextShowTimeStamp)
		{
			IServerAPI serverAPI = Service.Get<IServerAPI>();
			if (serverAPI == null)
			{
				return;
			}
			int time = (int)serverAPI.ServerTime;

			// After showing, the due time is reset to 0, so the next check falls back to the
			// version comparison.
			if (time >= nextShowTimeStamp)
			{
				this.ShowRateAppScreen();

				PlayerData playerData = Service.Get<PlayerData>();
				if (playerData != null)
				{
					playerData.SetScalar("rateAppTimeStamp", 0, null, true);
				}
			}
		}

		void ScheduleRateAppScreen()
		{
			GameData gameData = Service.Get<GameData>();
			if (gameData == null)
			{
				return;
			}
			ConstantItem constantItem;
			if (!gameData.TryGetItem<ConstantItem>("RATE_THIS_APP_DAYS_AFTER_INSTALL", out constantItem))
			{
				Diagnostics.Log.Warning("Cannot find constant {0} for number of days after install to show rate app", "RATE_THIS_APP_DAYS_AFTER_INSTALL");
				return;
			}
			if (constantItem == null)
			{
				return;
			}

			// show now?
			if (constantItem.IntValue == 0)
			{
				this.ShowRateAppScreen();
				return;
			}

			PlayerData playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				return;
			}

			IServerAPI serverAPI = Service.Get<IServerAPI>();
			if (serverAPI == null)
			{
				return;
			}

			int currentPlayerTime = (int)serverAPI.ServerTime;

			// Days are turned into seconds: a constant of 3 gives a due time 259200 seconds after
			// the current server time.
			int nextShowTimeStamp = currentPlayerTime + constantItem.IntValue * 86400;

			playerData.SetScalar("rateAppTimeStamp", nextShowTimeStamp, null, true);
		}

		public void ShowRateAppScreen()
		{
			// make sure that we are not in debug mode
			if (Service.Get<ICore>().DebugQuickStart)
			{
				return;
			}
			RateThisAppScreen screen = new RateThisAppScreen();
			// The shown version is saved only when the screen reports a result.
			screen.OnModalResult += delegate(object result, object cookie) {
				PlayerData playerData = Service.Get<PlayerData>();
				if (playerData != null)
				{
					playerData.SetScalar("rateAppShownMinorVersion", this.currentMinorVersion, null, true);
					playerData.SetScalar("rateAppShownMajorVersion", this.currentMajorVersion, null, true);
				}
			};
			screen.Load();
		}			

	}
}
