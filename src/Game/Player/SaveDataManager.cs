/*
 * Writes the player's state to a local JSON file after a short delay and uploads it to the server
 * when asked. InitializeWithLoginBlob must run first. It picks the starting blob and starts a
 * 60-second repeating timer that marks data dirty and, every N ticks, requests an upload. It also
 * hooks app quit and pause so the game saves at once. Saves are gated by SavingEnabled, and
 * turning it on marks data dirty, so requests made while it was off are saved once it is on.
 */
using Boomlagoon.JSON;
using Princess.Game.Events;
using Princess.Utils;
using Princess.Utils.Json;
using System;
using Princess.Game.Data.Items;
using Princess.Game.Server.Veltanor;
using Princess.Game.Config;
using Princess.Game.World;
using Princess.Game.Data;
using Princess.Game.Server.Commands;
using UnityEngine;

namespace Princess.Game.Player
{
    public class SaveDataManager : IDisposable
    {
        private const float SAVE_DELAY_TIME = 1.0f;        // time in seconds until normal data save occurs
        private const float PERIODIC_SAVE_TIME = 60.0f;    // time in seconds for periodic data save

        private TimedEvent saveDelayTimedEvent;
        private TimedEvent periodicSaveEvent;
        /// <summary>
        /// Periodic ticks since the last upload request; updateServerSaveCount is the number of
        /// ticks between uploads, with 0 meaning none.
        /// </summary>
        private int periodicSaveCount;
        private int updateServerSaveCount;


        /// <summary>
        /// The blob chosen at login; SavePlayerData builds a fresh object each time and doesn't
        /// replace it.
        /// </summary>
        private JSONObject saveData;
        private bool savingEnabled;
        /// <summary>
        /// Set by MarkSaveDataAsDirty(true) and cleared only after a save that actually runs.
        /// </summary>
        private bool uploadNextSave;
        /// <summary>
        /// Set when the login blob has forceAsyncBlobUpdate; sent with each upload until a response
        /// comes back.
        /// </summary>
        private bool acknowledgeForcedUpdate;
        /// <summary>
        /// The upload in flight; while set, no further upload is sent.
        /// </summary>
        private PlayerUpdateAsyncBlobCommand currentlySendingCommand;

        private static string SaveFilepath { get {
                return Application.persistentDataPath + "/LocalSave.json";
        } }

        public JSONObject SaveData
        {
            get
            {
                return saveData;
            }
        }

        public bool SavingEnabled
        {
            get
            {
                return savingEnabled;
            }
            set
            {
                savingEnabled = value;
                if (savingEnabled)
                {
                    MarkSaveDataAsDirty();	// ensure that the current save data gets saved after SavingEnabled has been set
                }
            }
        }

        public void Dispose()
        {
        }

        public void InitializeWithLoginBlob(JSONObject loginResultJson)
        {
            saveData = null;

            bool forceUpdate = (bool)loginResultJson["forceAsyncBlobUpdate"];
            if (forceUpdate)
            {
                acknowledgeForcedUpdate = true;
            }

            var fakeApi = Service.Get<IServerAPI>() as ServerAPIGame;
            bool testServerCommandSimulation = fakeApi != null && fakeApi.AllowCommandSimulation;
            // A local file replaces the login blob only when the server API allows command
            // simulation, no forced update was requested, the file loads, and its playerId matches
            // the server's; any load exception counts as no file.
            if (testServerCommandSimulation && !forceUpdate)
            {
                JSONObject localBlob = null;
                try
                {
                    localBlob = JsonUtils.LoadFromFileSystem(SaveFilepath);
                }
                catch
                {
                    localBlob = null;
                }
                if (localBlob != null)
                {
                    string localPlayerId = (string)localBlob["playerId"];
                    string playerIdFromServer = (string)loginResultJson["playerId"];
                    if (localPlayerId == playerIdFromServer)
                    {
                        // use the local files instead when simulating savings
                        saveData = localBlob;
                    }
                }
            }

            if (saveData == null)
            {
                saveData = loginResultJson;
            }

            periodicSaveEvent = Service.Get<GameEvents>().StartTimedEvent(PERIODIC_SAVE_TIME, true, () =>
            {
                var uploadToServer = false;
                periodicSaveCount++;
                ConstantItem constItem;
                if (Service.Get<GameData>().TryGetItem("SERVER_SAVE_PLAYER_TIME", out constItem) && constItem.IntValue != 0)
                {
                    // The constant is in seconds and each tick is 60 s: 300 gives 5 ticks, and
                    // anything under 60 still gives 1. A missing or zero constant leaves the
                    // previous count, which starts at 0 and never uploads.
                    updateServerSaveCount = constItem.IntValue / 60;
                    if(updateServerSaveCount == 0)
                    {
                        updateServerSaveCount = 1;
                    }
                }
                if (updateServerSaveCount != 0 && periodicSaveCount >= updateServerSaveCount)
                {
                    uploadToServer = true;
                    periodicSaveCount = 0;
                }
                MarkSaveDataAsDirty(uploadToServer);
            });

            var core = Service.Get<ICore>();
            if (core != null)
            {
                core.AppQuit += core_AppQuit;
                core.AppPause += core_AppPause;
            }

            // The first save after login always uploads; if saving is still disabled, the flag
            // waits until it is enabled.
            MarkSaveDataAsDirty(true);
        }

        private void core_AppQuit()
        {
            SavePlayerData();
        }

        private void core_AppPause(bool paused)
        {
            if (paused)
            {
                SavePlayerData();
            }
        }

        public void SavePlayerData()
        {
            // Skipped silently when saving is off or a required service is missing; a pending
            // upload request then stays set.
            if (!SavingEnabled)
                return;

            var player = Service.Get<GamePlayer>();
            var playerData = Service.Get<PlayerData>();
            if (Service.Get<Location>() == null || playerData == null || player == null || Service.Get<GameWorld>() == null)
                return;

            var json = new JSONObject();
            json["playerId"] = player.PlayerId;
            json["age"] = player.Age.ToString();
            ((IPersistable)playerData).Save(json);
            Service.Get<GameWorld>().SaveLocationData(json);
            ((IPersistable)player).Save(json);
            json["isNewPlayer"] = false;
            ((IPersistable)Service.Get<ClientSettings>()).Save(json);
            JsonUtils.SaveToFileSystemAbsolute(SaveFilepath, json, Service.Get<GameConfig>().DevelopmentBuild);
            if (uploadNextSave)
            {
                // The file already written keeps playerId, which the next simulated login
                // compares; these keys are stripped only before the upload.
                json.Remove("playerId");
                json.Remove("isNewPlayer");
                SendBlobCommand(json);
                uploadNextSave = false;
            }
        }

        public void MarkSaveDataAsDirty(bool aUploadToServer = false)
        {
            // The upload flag is recorded even while saving is disabled. Only one delayed save is
            // pending at a time, so repeated calls within the delay merge into one save.
            if (aUploadToServer)
            {
                uploadNextSave = true;
            }
            if (!SavingEnabled)
                return;

            if (saveDelayTimedEvent != null)
                return;

            saveDelayTimedEvent = Service.Get<GameEvents>().StartTimedEvent(SAVE_DELAY_TIME, () =>
            {
                // Cleared before saving so a call made during SavePlayerData schedules a new save.
                saveDelayTimedEvent = null;
                SavePlayerData();
            });
        }

        private void ResetPeriodicTimer()
        {
            var serv = Service.Get<GameEvents>();
            serv.StopTimedEvent(periodicSaveEvent);
            serv.RestartTimedEvent(periodicSaveEvent, 0);
        }

        private void SendBlobCommand(JSONObject json)
        {
            // A blob arriving while another upload is in flight is not sent.
            if (currentlySendingCommand != null)
            {
                return;
            }
            var playerId = Service.Get<GamePlayer>().PlayerId;

            currentlySendingCommand = new PlayerUpdateAsyncBlobCommand(playerId, json, acknowledgeForcedUpdate, (response) =>
            {
                // On response, allows the next upload and stops sending the forced-update
                // acknowledgement.
                currentlySendingCommand = null;
                acknowledgeForcedUpdate = false;
            });
            Service.Get<IServerAPI>().Enqueue(currentlySendingCommand);
        }
    }
}
