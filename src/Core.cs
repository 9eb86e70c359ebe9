/*
 * Acts as the application's root component: Awake registers it as the ICore service, registers a
 * game state machine, and starts the chain of load state, ready state and final game state. Each
 * frame it raises FrameUpdate, lets the network dispatcher start requests, and ends the release
 * performance frame. Pause, quit and GUI callbacks are relayed as events, and resuming after a
 * long pause can reload the game. Subclasses swap the config, state machine and final state
 * through virtual factories, all called during Awake.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Princess.Game.Controllers.GameStates;
using Princess.Game.Data;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;

public class Core : MonoBehaviour, ICore
{
	private ApplicationConfig appConfig;

	private bool IsShutdown;

	private DateTime lastPause;

	/// <summary>
	/// The dispatcher's clock is realtimeSinceStartup, which is not affected by Time.timeScale.
	/// </summary>
	private RequestDispatcher netDispatcher = new RequestDispatcher(() => Time.realtimeSinceStartup, 1, 5, 0.5f);

	/// <summary>
	/// Each debug accessor reports false while appConfig is null, and the setter then does nothing.
	/// </summary>
	public bool DebugQuickStart
	{
		get
		{
			return appConfig != null && appConfig.debugQuickStart;
		}
	}

	public bool DebugOnlyLoadUnlockedBundles
	{
		get
		{
			return appConfig != null && appConfig.debugOnlyLoadUnlockedBundles;
		}
	}

	public bool DebugSendDuplicatePlayerRegistration
	{
		get
		{
			return appConfig != null && appConfig.debugSendDuplicatePlayerRegistration;
		}
		set
		{
			if (appConfig != null)
			{
				appConfig.debugSendDuplicatePlayerRegistration = value;
			}
		}
	}

	public bool RecordSession
	{
		get
		{
			return appConfig != null && appConfig.recordSession;
		}
	}

	public event OnCoreFrameUpdateHandler FrameUpdate;

	public event OnApplicationPauseHandler AppPause;

	public event OnApplicationQuit AppQuit;

	public event OnGUIHandler GUIUpdate;

	public void Awake()
	{
		// Clearing any earlier ICore first lets a newly loaded Core replace the previous
		// registration.
		if (Service.IsSet<ICore>())
		{
			Service.Clear<ICore>();
		}
		Service.Set((ICore)this);
		// The state machine must be registered before StartLoading, which fetches it from Service.
		GameStateMachine gameStateMachine = GetGameStateMachine();
		Service.Set(gameStateMachine);
		StartLoading();
	}

	protected virtual GameStateMachine GetGameStateMachine()
	{
		return new GameStateMachine();
	}

	private void OnLevelWasLoaded(int level)
	{
	}

	private void ReloadGameAfterSleep(bool paused)
	{
		if (paused)
		{
			// Pausing only records the time; on resume the gap is checked against MAX_SLEEP_TIME.
			// Example: a limit of 600 and a 900 second pause reload the game.
			lastPause = DateTime.Now;
			return;
		}
		GameData gameData = Service.Get<GameData>();
		if (gameData == null)
		{
			return;
		}
		double totalSeconds = (DateTime.Now - lastPause).TotalSeconds;
		Princess.Game.Data.Items.ConstantItem item = null;
		gameData.TryGetItem("MAX_SLEEP_TIME", out item);
		// No reload happens when GameData is unset or the constant is missing.
		if (item == null)
		{
			return;
		}
		int intValue = item.IntValue;
		if (totalSeconds >= (double)intValue)
		{
			Utilities.ReloadGame();
		}
	}

	private void StartLoading()
	{
		appConfig = GetDefaultAppConfig();
		// The player preference overrides whatever the config factory set; any value other than 1,
		// including an unset key, turns the flag off.
		appConfig.debugOnlyLoadUnlockedBundles = PlayerPrefs.GetInt("Princess_DebugOnlyLoadUnlockedBundles") == 1;
		ApplicationLoadState applicationLoadState = new ApplicationLoadState(appConfig);
		GameReadyState gameReadyState = new GameReadyState();
		// States run in order: application load, then game ready, then the state from GameState.
		applicationLoadState.NextState = gameReadyState;
		gameReadyState.NextState = GameState();
		Service.Get<GameStateMachine>().SetState(applicationLoadState);
	}

	protected virtual ApplicationConfig GetDefaultAppConfig()
	{
		return new ApplicationConfig();
	}

	protected virtual Princess.Utils.State.IState GameState()
	{
		return new HomeState();
	}

	private void OnDisable()
	{
		// OnDisable and OnDestroy can both fire; the flag makes Service.ResetAll run only once.
		if (!IsShutdown)
		{
			IsShutdown = true;
			Service.ResetAll();
		}
	}

	private void OnDestroy()
	{
		if (!IsShutdown)
		{
			IsShutdown = true;
			Service.ResetAll();
		}
	}

	private void OnApplicationQuit()
	{
		if (this.AppQuit != null)
		{
			this.AppQuit();
		}
	}

	private void OnApplicationPause(bool paused)
	{
		if (this.AppPause != null)
		{
			this.AppPause(paused);
		}
		// Listeners hear the pause before any possible reload.
		ReloadGameAfterSleep(paused);
	}

	public virtual float RealTimeSinceStartup
	{
		get
		{
			return Time.realtimeSinceStartup;
		}
	}

	public virtual float DeltaTime
	{
		get
		{
			return Time.deltaTime;
		}
	}

	public void Update()
	{
		Update(Time.deltaTime);
		EndFrame();
	}

	public void OnGUI()
	{
		if (this.GUIUpdate != null)
		{
			this.GUIUpdate();
		}
	}

	private void NativeEvent(string nativeEvent)
	{
		// Messages look like "name:value"; "muteMusic:false" turns music on only if ClientSettings
		// is unset or allows music, any other value turns it off, and unknown names are ignored.
		string[] parts = nativeEvent.Split(':');
		if (parts.Length < 2)
		{
			Log.Error("Core.NativeEvent: Invalid Format: \"{0}\"", nativeEvent);
			return;
		}
		string eventName = parts[0];
		switch (eventName)
		{
		case "muteMusic":
		{
			string muteValue = parts[1];
			bool playMusic = muteValue == "false";
			if (!Service.IsSet<AudioManager>())
			{
				Log.Error("Recieved muteMusic:{0} message but AudioManager is null", playMusic);
			}
			else
			{
				ClientSettings clientSettings = Service.Get<ClientSettings>();
				Service.Get<AudioManager>().EnableMusic((clientSettings == null || clientSettings.musicEnabled) && playMusic, 0.35f);
			}
			break;
		}
		}
	}

	[Conditional("UNITY_EDITOR")]
	[Conditional("PRINCESS_PERF_PROFILING")]
	private void BeginFrame()
	{
		Performance performance = Service.Get<Performance>();
		if (performance != null)
		{
			performance.BeginFrame();
		}
	}

	private void EndFrame()
	{
		ReleasePerformance releasePerformance = Service.Get<ReleasePerformance>();
		if (releasePerformance != null)
		{
			releasePerformance.EndFrame();
		}
	}

	public void Update(float dt)
	{
		if (this.FrameUpdate != null)
		{
			this.FrameUpdate(dt);
		}
		if (netDispatcher != null)
		{
			netDispatcher.StartRequests();
		}
	}

	public void DidShowMoreCytera()
	{
		Log.Info("DidShowMoreCytera");
		if (Service.Get<AudioManager>() != null)
		{
			Service.Get<AudioManager>().EnableMusic(false, 0.35f);
		}
	}

	public void DidHideMoreCytera()
	{
		Log.Info("DidHideMoreCytera");
		if (Service.Get<AudioManager>() != null)
		{
			Service.Get<AudioManager>().EnableMusic(true, 0.35f);
		}
	}

	public GameObject CoreGameObject
	{
		get
		{
			return base.gameObject;
		}
	}

	public RequestDispatcher NetDispatcher
	{
		get
		{
			return netDispatcher;
		}
	}

	public bool ShouldMuteMusic
	{
		get
		{
			return false;
		}
	}

	[Conditional("UNITY_EDITOR")]
	private void UpdateWaitTime()
	{
		// Example: at 30 desired fps and a 0.02 second frame, the thread sleeps about 13 ms to
		// hold the frame rate.
		float frameTime = ((Cheats.DesiredFrameRate <= 0f) ? 0f : (1f / Cheats.DesiredFrameRate));
		float timeLeft = frameTime - Time.deltaTime;
		if (timeLeft > 0f)
		{
			Thread.Sleep((int)(timeLeft * 1000f));
		}
	}

	public List<string> PatchStackOverride
	{
		get
		{
			return null;
		}
	}

	Coroutine ICore.StartCoroutine(System.Collections.IEnumerator routine)
	{
		return StartCoroutine(routine);
	}
}
