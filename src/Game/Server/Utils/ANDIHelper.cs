/*
 * Keeps a per-install identity in Unity PlayerPrefs under the "appdata" key, stored as JSON: a
 * GUID player id, a generated secret and two registration flags. GetAppData fills an ANDIAppData
 * that the caller supplies, either from the saved copy or, when there is no save or the save is
 * invalid, by creating a fresh identity. It never writes, so SetAppData must be called to store
 * the result and to copy the id and secret into PrincessPrefs. HasAppData and ClearAppData only
 * test for or remove the key.
 */
using UnityEngine;
using System;

using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Utils.Json;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Utils
{
    public class ANDIHelper
    {
 
        public class ANDIAppData : IJsonSerializable
        {
            public string PlayerId;
            public bool NeedToSendPlayerIdRegistration;
            public bool NeedToReceivePlayerIdRegistration;
            public string Secret;

            public ANDIAppData()
            {
            }

            /// <summary>
            /// Overwrites all four fields, so calling it on loaded data discards the old identity;
            /// both flags are set so a new identity is marked as needing registration in both
            /// directions, and nothing is stored until SetAppData.
            /// </summary>
            public void Create()
            {	
				NeedToSendPlayerIdRegistration = true;
				NeedToReceivePlayerIdRegistration = true;
				PlayerId = Guid.NewGuid().ToString();
				Secret = Utilities.CreateSecureRandomString( 32 );
				if (!IsValid)
				{
					Log.Error("ANDI created invalid PlayerId: {0} or Secret (empty: {1})",PlayerId,string.IsNullOrEmpty(Secret));
				}

            }

            /// <summary>
            /// Only the id and secret are checked; the two flags have no invalid state.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    return !string.IsNullOrEmpty(PlayerId) && 
						   !string.IsNullOrEmpty(Secret);
                }
            }

            public JSONObject ToJson()
            {
				JSONObject json = new JSONObject();				
				json["id"] = PlayerId;
				json["needIdSend"] = NeedToSendPlayerIdRegistration;
				json["needIdReceive"] = NeedToReceivePlayerIdRegistration;
				json["secret"] = Secret;
                return json;
            }

            /// <summary>
            /// Reads the same four keys that ToJson writes, so a saved copy round-trips.
            /// </summary>
            public void FromJson(JSONObject json)
            {
				PlayerId = (string)json[ "id" ];
				NeedToSendPlayerIdRegistration = (bool)json["needIdSend"];
				NeedToReceivePlayerIdRegistration = (bool)json["needIdReceive"];				
				Secret = (string)json["secret"];		
			}
        }

        public ANDIHelper()
        {
        }

        /// <summary>
        /// Gets the ANDI app data from the device.
        /// </summary>
        /// <returns><c>true</c> if app data existed else <c>false</c> </returns>
        /// <param name="appData">App data.</param>
        public static bool GetAppData(ANDIAppData appData)
        {
            // Returns false whenever a new identity had to be created (no save, or an invalid
            // save) and true only when a valid saved identity was loaded; appData must be non-null
            // because it is filled in place.
            bool didExist = false;
            string jsonString = PlayerPrefs.GetString("appdata");
            if (string.IsNullOrEmpty(jsonString))
            {
                //No save, need to create new data
                //We are in essence a fresh install
                appData.Create();
                return didExist;
            }

            //Convert local save into AppData
            JsonUtils.LoadFromString(appData, jsonString);
            didExist = true;

            //Valid data check
            if (!appData.IsValid)
            {
                // The invalid save stays in PlayerPrefs until SetAppData overwrites it with the
                // newly created identity.
                Log.Error("ANDI saved appData is invalid for PlayerId: {0}", appData.PlayerId);
                appData.Create();
                didExist = false;
            }

            jsonString = null;

            return didExist;
        }

        /// <summary>
        /// Sets the app data.
        /// </summary>
        public static void SetAppData(ANDIAppData appData)
        {
            var json = appData.ToJson();
            // PlayerPrefs holds the value in memory; Unity writes it to disk on PlayerPrefs.Save
            // or a normal quit.
            PlayerPrefs.SetString("appdata", json.ToString());

            // PrincessPrefs gets a copy of the id and secret only when that service is registered;
            // otherwise only PlayerPrefs changes.
            var prefs = Service.Get<PrincessPrefs>();
            if (prefs != null)
            {
                prefs.PlayerId = appData.PlayerId;
                prefs.PlayerSecret = appData.Secret;
                prefs.SavePrefs();
            }
        }

        public static bool HasAppData()
        {
            // Checks only that the key exists, not that its contents parse or pass IsValid.
            return PlayerPrefs.HasKey("appdata");
        }

        public static void ClearAppData()
        {
            // After this, the next GetAppData call creates a new identity.
            PlayerPrefs.DeleteKey("appdata");
        }
    }

}
