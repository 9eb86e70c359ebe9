/*
 * Gathers commands into one request to the server. Prepare stores the auth key, the last login
 * time and the message-pickup flag, and ToJson wraps them with a device-info block and each
 * command's own JSON under "commands". Tries drives RetryDelayTime. Errors added with AddError
 * appear only in ToErrorJson, which embeds the full batch alongside a UTC timestamp.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Princess.Utils;
using Boomlagoon.JSON;

namespace Princess.Game.Server.Veltanor.TransferObjects.Request
{
	/// <summary>
	/// Batch.
	/// </summary>
	public class Batch : AbstractRequest
	{
        private const float FirstRetryDelaySeconds = 0.25f;

        private string authKey;
        private ulong lastLoginTime;
        private bool pickupMessages;

        public Batch()
		{
            Commands = new List<ICommand>();
            Sync = true;
            Tries = 1;
            CorrectionCount = 0;
		}

        public List<string> Errors;

        public List<ICommand> Commands { get; set; }

        public bool Sync { get; set; }

        public uint Tries { get; set; }

        public uint CorrectionCount { get; set; }

        public float RetryDelayTime
        {
            // The delay doubles with each try, starting at 0.25 seconds: Tries of 1, 2 and 3 give
            // 0.25, 0.5 and 1.0, and Tries 0 is clamped to the first delay.
            get { return FirstRetryDelaySeconds * (1 << Math.Max(0, (int)Tries - 1)); }
        }

        public void AddError(string message)
        {
            // Errors stays null until the first error is added, and ToErrorJson relies on that to
            // leave out the errors key.
            if (Errors == null)
            {
                Errors = new List<string>();
            }

            Errors.Add(message);
        }

        public void Prepare(string authKey, ulong lastLoginTime, bool pickupMessages)
        {
            // Must run before ToJson, or authKey goes out null and lastLoginTime as zero.
            this.authKey = authKey;
            this.lastLoginTime = lastLoginTime;
            this.pickupMessages = pickupMessages;
        }

        public override JSONObject ToJson()
		{
            JSONObject json = new JSONObject();

            //Get client data required by our server
            string clientVersion = "0.0.0";
            // Splitting on dots and dashes keeps only the first three parts, so a four-part build
            // string becomes major.minor.patch; a string with fewer than three parts is sent
            // unchanged.
            string[] splitVersion = "1.9.3.231979".Split(new char[] { '.', '-' });
            if (splitVersion.Length < 3)
            {
                clientVersion = "1.9.3.231979";
            }
            else
            {
                clientVersion = string.Format("{0}.{1}.{2}", splitVersion[0], splitVersion[1], splitVersion[2]);
            }


            JSONObject deviceInfo = new JSONObject();
            deviceInfo["clientVersion"] = clientVersion;

            //Add to our JSON packet
            json["deviceInfo"] = deviceInfo;

            //Send other temp lived stuff to the server
            json["authKey"] = authKey;
            json["pickupMessages"] = pickupMessages;
            json["lastLoginTime"] = lastLoginTime;

            JSONArray commandsRequest = new JSONArray();
            
            foreach (ICommand command in Commands)
            {
                commandsRequest.Add(command.ToJson());
            }

            json["commands"] = commandsRequest;
            return json;
		}

        public JSONObject ToErrorJson()
        {
            JSONObject json = new JSONObject();
            json["batch"] = ToJson();
            // Format G renders the UTC time with the current culture's short date and long time
            // patterns.
            json["time"] = DateTime.Now.ToUniversalTime().ToString("G");

            if (Errors != null)
            {
                JSONArray errors = new JSONArray();
                foreach (string error in Errors)
                {
                    errors.Add(error);
                }
                json["errors"] = errors;
            }

            return json;
        }
	}
}
