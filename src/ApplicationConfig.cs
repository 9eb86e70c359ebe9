/// <summary>
/// Plain settings holder that Core builds in GetDefaultAppConfig; Core's debug accessors read these
/// flags and report false while no config exists, and StartLoading overwrites
/// debugOnlyLoadUnlockedBundles from a player preference before handing the config to the load
/// state.
/// </summary>
public class ApplicationConfig
{
	public GameConfigOption gameConfigOption;
	public ServerDeploymentOption serverDeploymentOption;
	public ServerConnectionOption serverConnectionOption;
	public AssetPlatformOverrideOption assetPlatform;
	public EditorLocalAssets editorLocalAssets;
	public bool deleteLocalPersistence;
	public bool debugQuickStart;
	public bool debugDisablePatchInBackground;
	public bool debugOnlyLoadUnlockedBundles;
	public bool debugSendDuplicatePlayerRegistration;
	public string gaeServerVersionOverride = string.Empty;
	public string serverIPOverride = string.Empty;
	public bool enablePersistence = true;
	public bool deleteServerData;
	public bool createNewPlayer;
	public bool recordSession;
}
