using System;
using System.Collections.Generic;

using Boomlagoon.JSON;
using UnityEngine;

using Princess.Utils;
using Princess.Game.Player;
using Princess.Game.Server.Utils;
using Princess.Game.Player.Module;

namespace Princess.Game.Server.Veltanor
{
    public abstract class ServerAPI : IServerAPI, Princess.Utils.IDebugGUI
    {
        protected static char[] ScalarSeparators = { '.' };
        public const int PROTOCOL_VERSION = 1;
		#region IServerAPI

		protected uint protocolVersion;
		
        public Dictionary<DesyncType, string> desyncMessages;

        public ServerAPI()
        {
            protocolVersion = PROTOCOL_VERSION;
            desyncMessages = new Dictionary<DesyncType, string>();
            desyncMessages.Add(DesyncType.BatchMaxRetry, "DESYNC_BATCH_MAX_RETRY");
            desyncMessages.Add(DesyncType.CommandMaxRetry, "DESYNC_COMMAND_MAX_RETRY");
            desyncMessages.Add(DesyncType.CriticalCommandFail, "DESYNC_CRITICAL_COMMAND_FAIL");
            desyncMessages.Add(DesyncType.ReceiptVerificationFailed, "DESYNC_RECEIPT_FAILED");
        }

		/// <summary>
		/// 	Fired with OnDeltaProcessedEvent invokes listners that want to know about deltas being processed.
		/// </summary>
		public event Princess.Game.Server.Veltanor.DeltaProcessedEvent OnDeltaProcessedEvent;
		#region IDebugGUI
		
		string Princess.Utils.IDebugGUI.DisplayName{ get{ return "Server";} }
		void Princess.Utils.IDebugGUI.DrawGUI(){}
		#endregion
		
		public abstract event AuthenticationFinishedHandler FinishedAuthentication;

		public Princess.Game.Server.Commands.Player.LoginResponse LoginResult { get; protected set; }

		public ServerAPIState State { get; set;}

		public string PlayerId { get; internal set;}

		public virtual void Enqueue(Princess.Game.Server.Veltanor.TransferObjects.Request.ICommand command)
		{
		}
		
		public virtual void Sync(Princess.Game.Server.Veltanor.TransferObjects.Request.ICommand command)
		{
		}

		public virtual ulong ServerTime { get; set; }
		
		public virtual string AuthToken { get; set; }
		
		public virtual ulong LastLoginTime { get; set; }
		
		public virtual void StartSession()
		{
		}
		public virtual int KeepAliveWaitTime { get; set; }
		public virtual Dispatcher Dispatcher { get { return null; } }
		public abstract void Async(Princess.Game.Server.Veltanor.TransferObjects.Request.ICommand command);
		public abstract void StartLoginProcess();
		public abstract string ServerURLMessage { get; }
		public abstract string Version { get; }
		
		/// <summary>
		/// 	Matches the protocol version. Specifically 
		/// 	Checks to see if it does, it returns true.
		/// 	If there is a mismatch checks which is newer
		///		and starts a desync (which should put the user into a modal)
		/// </summary>
		/// <returns><c>true</c>, if protocol version was matched, <c>false</c> otherwise.</returns>
		/// <param name="protocolVersion">Protocol version.</param>
		public bool MatchProtocolVersion (uint protocolVersion)
		{
			// A mismatch is reported through OnDesync; Higher means this client is newer than the
			// server, Lower means it is older. Only the return value tells the caller to stop.
			bool match = this.protocolVersion == protocolVersion;
			if(!match)
			{
				string message = string.Format("Protocol version mismatch. Client: {0}, Server: {1}",
				                               this.protocolVersion,protocolVersion);
				ProtocolResult result = this.protocolVersion > protocolVersion ? ProtocolResult.Higher : ProtocolResult.Lower;
				// Status 0 is passed because no server status exists for a protocol mismatch.
				OnDesync(message,0,result);
			}
			return match;
		}
		/// <summary>
		/// 	In a response their are messages. HandleMessages
		/// 	gives the ServerAPI a chance to intercept and alter
		/// 	data.
		///
		/// 	The default handling is to process deltas.
		/// </summary>
		/// <param name="messages">Messages.</param>
		public virtual void HandleMessages(TransferObjects.Response.Messages messages)
		{
			if(messages.Delta != null)
			{
				ProcessDelta(messages.Delta);
			}
		}
		
        /// <summary>
        /// When the player data is not set, process the deltas arn't applied when receiving a message.
        /// When we are changing levels, we want to make sure the deltas are processed once the player data comes back.
        /// </summary>
        public virtual void HandlePendingMessages()
        {
            // Deltas run in arrival order, and the list is cleared only after all of them ran; a
            // delta that is queued again during this loop would change the list while it is being
            // enumerated.
            if(pendingDeltaMessages.Count > 0) {
                foreach(var delta in pendingDeltaMessages)
                    ProcessDelta(delta);
                
                pendingDeltaMessages.Clear();
            }
        }
        
        List<TransferObjects.Response.Delta> pendingDeltaMessages = new List<TransferObjects.Response.Delta>();
		/// <summary>
		/// 	Processes a delta. A delta request 
		/// 	represents a change on the server that
		/// 	should be reflected to the client.
		/// </summary>
		/// <param name="delta">Delta.</param>
		public void ProcessDelta(TransferObjects.Response.Delta delta)
		{
            // If anything happens where we have a delta, but the player data isn't set, keep track of the deltas
            // until we are ready to process them.
            if(!Service.IsSet<PlayerData>()) {
                // The delta is kept whole and replayed later, so scalar and entity changes stay
                // together and in order.
                pendingDeltaMessages.Add(delta);
                return;
            }
            
			var scalars = delta.Values;
			foreach(var kv in scalars)
			{
                // all deltas from the server come through here and it is better to test
                // against the larger set of "entities" or "scalars"
				if(kv.Key.FastStartsWith("scalars"))
				{
					// A key such as "scalars.xp" gives "xp"; a key of just "scalars" with no
					// separator would throw here.
					string name = kv.Key.Split(ScalarSeparators)[1];
					// The unboxing cast needs the value to be boxed as a long, and it is then
					// narrowed to int, so values beyond the int range wrap.
					long value = (long)kv.Value;
					Service.Get<PlayerData>().ModifyScalar(name,(int)value, null, true);
                    if (OnDeltaProcessedEvent != null)
                    {
                        OnDeltaProcessedEvent(name,(int)value);
                    }
				}
			}

			//Process delta chest removal before spawning new chest to prevent collision on selection code.
			foreach(TransferObjects.Response.EntityDelta entityDelta in delta.Entities)
            {
                // All removals run before any additions, so a new entity never meets one that is
                // being removed in the same delta. Qty of zero is neither added nor removed.
                if(entityDelta.Qty < 0)
                {
                    RemoveEntity(entityDelta);
                }
            }
			
			foreach(TransferObjects.Response.EntityDelta entityDelta in delta.Entities)
            {
                if(entityDelta.Qty > 0)
                {
                    AddEntity(entityDelta);
                }
            }
		}

        private void RemoveEntity(TransferObjects.Response.EntityDelta entityDelta)
        {
            Princess.Game.World.Entity entity;

            // eventually this method will only deal with server side id's
            // but we have yet to get all the layers working.
            entity = Service.Get<Princess.Game.World.Location>().GetEntityByServerInstanceId(entityDelta.Key);

            if(entity == null)
            {
                // A missing entity is logged and skipped, so the rest of the delta still applies.
                Princess.Utils.Diagnostics.Log.Error("ServerApi: Unable find entity: {0} (serverId) to remove");
                return;
            }

            // Only chests are destroyed with effects.
            bool effects = entity.IsChest;

            entity.Destroy(effects);
        }

        private void AddEntity(TransferObjects.Response.EntityDelta entityDelta)
        {
            // probably temporary but it makes sense to create the entity at this point.
            string uid = entityDelta.Entity.Uid;
            Vector2 tile = entityDelta.Entity.Tile;
            float rotation = (float)entityDelta.Entity.Rotation;

            var location = Service.Get<Princess.Game.World.Location>();
            
            if(location == null)
            {
                Princess.Utils.Diagnostics.Log.Error("Location is null");
                return;
            }
            
            // The callback may run after this method has returned, and it may get a null entity,
            // which skips the reward key and the event.
            location.CreateEntity(entityDelta.Key, uid, tile, rotation, 
                                  delegate(Princess.Game.World.Entity newEntity) 
                                  {
                                      if (newEntity == null)
                                      {
                                          return;
                                      }
                                      // Zero means no reward character, so the entity keeps its
                                      // own value.
                                      if (entityDelta.Entity.RewardCharacterKey != 0)
                                      {
                                          newEntity.RewardCharacterServerId = entityDelta.Entity.RewardCharacterKey;
                                      }


                                      Service.Get<Princess.Game.Events.GameEvents>().FireEvent(Princess.Game.Events.GameEventType.ENTITY_ADDED_TO_WORLD, uid);
                                  });
        }

        public virtual bool HandleDesync(DesyncType type,
		                                 uint statusCode,
		                                 string details = "",
                                         System.Action retryAction = null)
		{
			// For example, "Network error: Type = CommandMaxRetry, Status = 500".
			string message = "Network error: Type = " + type + ", Status = " + statusCode;
			if (!string.IsNullOrEmpty(details))
			{
				message += "\nDetails = " + details;
			}
			
			this.OnDesync(message, statusCode, ProtocolResult.Match, retryAction);
			// It always returns false after showing the error screen.
			return false;
		}

        public void OnDesync(string message, uint status, ProtocolResult result, System.Action retryAction = null)
        {
            // Only Match opens the retry screen. Version mismatches are only logged.
            switch (result)
            {
                case ProtocolResult.Higher:
                    {
                        Princess.Utils.Diagnostics.Log.Error(message);
                        break;
                    }
                case ProtocolResult.Match:
                    {
                        Princess.Utils.Diagnostics.Log.Warning("ServerAPI OnDesync calling error screen.  Message = " + message);
                        NetworkConnectionRetryHandler netHandler = Service.Get<NetworkConnectionRetryHandler>();

                        // If no retry handler is registered, the desync is only logged as a
                        // warning.
                        if (netHandler != null)
                        {
                            netHandler.NetworkConnectionFailed("su_str_error_generic_title", "su_str_error_network_message", true, status, retryAction, "connection_lost", message);
                        }

                        break;
                    }
                case ProtocolResult.Lower:
                    {
                        Princess.Utils.Diagnostics.Log.Warning(message);
                        break;
                    }
            }
        }

        public void ServerError(string msg, uint status)
		{
            Princess.Utils.Diagnostics.Log.Error("Server API error " + status + ", player id: " + PlayerId + ", " + msg);
		}
        #endregion
    }
}
