using System;
using System.Collections.Generic;
using P31RestKit;
using Princess.Game.Asset;
using Princess.Game.Config;
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Game.Module.Market;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Utils.Startup;

namespace Princess.Utils.Startup.Tasks
{
    /// <summary>
    /// Loads the patch JSON files into GameData one at a time, then builds player, market and
    /// level-up data. Its 5 steps are spread over the patch count.
    /// </summary>
    public class BaseDataStartupTask : StartupTask
    {
        public BaseDataStartupTask()
        {

        }

        public override int TotalSteps
        {
            get { return 5; }
        }

        public override void Start()
        {
            if (!Service.IsSet<GameData>())
            {
                Service.Set<GameData>(new GameData());
            }

            //! Patches require loading a json file from the asset system instead
            //  of storing it locally.
            Patches = Service.Get<GameConfig>().Patches;
            // With no configured patches the base patch is used, so at least one file is always
            // requested.
            if (Patches == null || Patches.Count <= 0)
            {
                Patches = new List<string>();
                Patches.Add("patches/base.json");
            }

			totalPatches = Patches.Count;
            LoadNextPatchAsset();
        }

        private void LoadNextPatchAsset()
        {
            // Ends the chain once the index passes the last patch; this also covers an empty list.
            if ((Patches == null) || (Patches.Count == 0) || (NextPatch >= Patches.Count))
            {
                Done();
                return;
            }
            
            string fileName = Patches[NextPatch++];
			
			// The asset name is the text between the last "/" and the last ".". For example,
			// "patches/base.json" loads "Design/Data/Patches/base". A path lacking either is
			// skipped but still counted toward progress.
			int start = fileName.LastIndexOf("/");
			int end = fileName.LastIndexOf(".");
			if(start == -1 || end == -1)
			{
				Princess.Utils.Diagnostics.Log.Error("Error: invalid patch file format string: '{0}'",fileName);
			    // For example, with 2 patches the first one gives 0.5 * 5 = 2.5, truncated to 2
			    // steps.
			    float progress = (float)(++processedCount) / (float)totalPatches;
			    StepsComplete = (int)(progress * TotalSteps);  
				LoadNextPatchAsset();
				return;
			}
			string name = fileName.Substring(start + 1, end - start - 1);

            string assetName = "Design/Data/Patches/" + name;
            // The chain continues in PatchFileLoadComplete, which loads the next patch.
            Service.Get<AssetManager>().LoadAsset<UnityEngine.TextAsset>(assetName, PatchFileLoadComplete);
        }

        private void PatchFileLoadComplete(AssetEntry assetEntry, UnityEngine.TextAsset json)
        {
            string data = json == null ? null : json.text;
            // Null or empty text calls Failed and stops loading the remaining patches.
            if (data == null)
            {
                Failed("Error: unable to load '{0}' asset", assetEntry == null ? string.Empty : assetEntry.Name);
                return;
            }
            else
            {
                if (string.IsNullOrEmpty(data))
                {
                    Failed("Error: unable to load '{0}' asset", assetEntry == null ? string.Empty : assetEntry.Name);
                    return;
                }
                else
                {
                    LoadPatch(assetEntry.Name, data);
                    // The asset is unloaded only after its JSON has been loaded into GameData.
                    Service.Get<AssetManager>().UnloadAsset(assetEntry.Name, true);
                }
            }
            
		    float progress = (float)(++processedCount) / (float)totalPatches;
		    StepsComplete = (int)(progress * TotalSteps);  
            LoadNextPatchAsset();
        }

        /// <summary>
        /// When all patches are loaded, prepare the data.
        /// </summary>
        private void Done()
        {
            BuildData();
            if (!buildFailed)
            {
                Complete();
            }
        }



        private void LoadPatch(string patch, string json)
        {
            Service.Get<GameData>().Load(json);
        }

        private void BuildData()
        {
            GameData gameData = Service.Get<GameData>();
            // The catalog is processed before LOADING_GAME_DATA_LOADED fires and before the player
            // is created.
            gameData.ProcessCatalog();

            // Fire event to indicate Game Database has been loaded and ready for used 
            // before the game begins
            Service.Get<GameEvents>().FireEvent(GameEventType.LOADING_GAME_DATA_LOADED);
			
			
			// After data has been loaded, begin loading level-up data
			Service.Set<LevelUpData>(new LevelUpData());
			LevelUpData luData = Service.Get<LevelUpData>();
			

            GamePlayer player = Service.Set<GamePlayer>(new GamePlayer());
            // Modules are attached before the player data is loaded.
            player.AttachModules();

            // Calls and Messages might have arrived before we were done loading.
            IServerAPI veltanor = Service.Get<IServerAPI>();

            // Finalize the player from this temporary save data, but
            //  do not save the new data to disk..

            string errorMessage = player.LoadPlayerData();
            // A player load error returns here. Market and level-up data are then never
            // registered, and LOADING_GAME_DATA_READY never fires.
            if (!String.IsNullOrEmpty(errorMessage))
            {
                buildFailed = true;
                Failed(errorMessage);
                return;
            }

            // load the market data
            Service.Set<MarketData>(new MarketData());

            // character level upt data
            Service.Set<CharacterLevelUpData>(new CharacterLevelUpData());

            // Pending server messages are handled only after player, market and level-up data are
            // registered.
            if (veltanor != null)
            {
                veltanor.HandlePendingMessages();
            }
            
            // Finalize DOD loading
            gameData.Init();
			
			// Finalize Level-up loading
			luData.Init();
			
            // Fire event to indicate Player Database is ready to be used.
            // The rest of the game can start now.
            Service.Get<GameEvents>().FireEvent(GameEventType.LOADING_GAME_DATA_READY);
        }

        private int processedCount;
        private bool buildFailed;
		private int totalPatches;
        private List<string> Patches;
        private int NextPatch;
    }
}
