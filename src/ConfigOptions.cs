/// <summary>
/// Enumerations of configuration choices: which platform's assets to force, what local assets the
/// editor loads, the game environment, a synchronous or asynchronous server connection, and the
/// server deployment target.
/// </summary>
public enum AssetPlatformOverrideOption {
    NONE = 0,
    EDITOR = 1,
    ANDROID = 2,
    IOS = 3,
    WSA = 4,
}

public enum EditorLocalAssets {
    Disabled = 0,
    Bundles = 1,
    EditorAssets = 2,
}

public enum GameConfigOption {
    DEV = 0,
    QA = 1,
    QA2 = 2,
    STAGE = 3,
    RELEASE = 4,
}

public enum ServerConnectionOption {
    Async = 0,
    Sync = 1,
}

public enum ServerDeploymentOption {
    DEFAULT = 0,
    NONE = 1,
    LOCALHOST = 2,
    APPENGINE_DEV = 3,
    APPENGINE_QA = 4,
    APPENGINE_PROD = 5,
    APPENGINE_JOHN = 6,
    APPENGINE_KEVIN = 7,
}
