using System;
using Princess.Game.Asset;
using Princess.Game.Asset.Loader;
using Princess.Game.Cameras;
using Princess.Game.Config;
using Princess.Game.Events;
using P31RestKit;
using Princess.Utils.Dispatcher;

namespace Princess.Utils.Startup.Tasks
{
    /// <summary>
    /// Registers the asset manager, audio manager and location camera, then completes inside Start.
    /// </summary>
    public class AssetStartupTask : StartupTask
    {
		public AssetStartupTask(ApplicationConfig config, bool patchInBackground)
        {
            this.appConfig = config;
            this.patchInBackground = patchInBackground;
        }

        public override void Start()
        {
            GameConfig gConfig = Service.Get<GameConfig>();

            // Built from GameConfig, which must already be registered. In a player build both
            // local-resource flags are false whatever editorLocalAssets says.
            Service.Set(new AssetManager(new AssetManager.Options
            {
                Codename = gConfig.Codename,
                Environment = gConfig.Environment,
                ManifestURL = gConfig.ManifestURL,
                UseAkamai = gConfig.UseAkamai,
                MappingFile = gConfig.MappingFile,
                GcsCertificate = gConfig.GcsCertificate,
                GcsServiceAccount = gConfig.GcsServiceAccount,
                GcsBucket = gConfig.GcsBucket,
                // We'll only ever look in Resources for assets
                // in the unity editor and only for builds that
                // require them.
                CheckLocalResourcesFirst = UnityEngine.Application.isEditor && 
					appConfig.editorLocalAssets != EditorLocalAssets.Disabled,

                // This flag tells the AssetManager to look in Local Resources if it
                // doesn't locate something in the manifest. This will only be useful
                // if toggled with CheckLocalResourcesFirst.
                AddMissingAssetToManifest = UnityEngine.Application.isEditor && 
					appConfig.editorLocalAssets != EditorLocalAssets.Disabled,
                UnloadWaitSeconds = 2,
                StartCoroutine = Service.Get<GameEvents>().StartCoroutine,
                PatchInBackground = patchInBackground,
                Loader = new BundledAssetLoader(),
            }));

            /////// Audio Setup ////////
            Service.Set(new AudioManager());

            //LocationCamera. We only need one instance of it. it loads "nothing". it is screen space.
            Service.Set(new LocationCamera(UnityEngine.Vector3.zero, 450.0f, 10.0f));
            
			// Completes before Start returns, so this task satisfies AllStartsMustNowComplete.
			Complete();
        }

        private ApplicationConfig appConfig;
        private bool patchInBackground;
    }
}
