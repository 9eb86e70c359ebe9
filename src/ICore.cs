/*
 * Contract for a core object that raises frame, pause, quit and GUI events, reports startup and
 * frame timing, runs coroutines, exposes its GameObject and a network request dispatcher, and
 * carries debug and startup switches such as quick start, loading only unlocked bundles and muting
 * music.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public delegate void OnApplicationPauseHandler(bool paused);
public delegate void OnApplicationQuit();
public delegate void OnCoreFrameUpdateHandler(float deltaTime);
public delegate void OnGUIHandler();

public interface ICore {
    event OnCoreFrameUpdateHandler FrameUpdate;
    event OnApplicationPauseHandler AppPause;
    event OnApplicationQuit AppQuit;
    event OnGUIHandler GUIUpdate;

    float RealTimeSinceStartup { get; }
    float DeltaTime { get; }

    void Update(float dt);
    Coroutine StartCoroutine(IEnumerator routine);

    GameObject CoreGameObject { get; }
    Princess.Utils.RequestDispatcher NetDispatcher { get; }

    bool DebugQuickStart { get; }
    bool DebugOnlyLoadUnlockedBundles { get; }
    bool DebugSendDuplicatePlayerRegistration { get; set; }
    bool RecordSession { get; }
    bool ShouldMuteMusic { get; }
    List<string> PatchStackOverride { get; }
}
