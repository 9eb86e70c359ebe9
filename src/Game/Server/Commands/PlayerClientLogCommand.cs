/*
 * Sends a client log message to the server, adding device and game-state details when it is
 * serialized. SendToServer is the entry point: it ignores a null message and does nothing unless
 * both the GamePlayer and IServerAPI services are found. Otherwise it enqueues a command with no
 * callback. The command declares SimulationType None, and any failure status returns Ok. ToJson
 * adds hardware and gameData sections to the caller's message object and sends the whole message
 * as one string field.
 */
using System.Text;
using Boomlagoon.JSON;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Utils;
using UnityEngine;

namespace Princess.Game.Server.Commands
{
	public class PlayerClientLogCommand : GameCommand<PlayerClientLogRequest, PlayerClientLogResponse>
	{
		public const string ACTION = "player.client.log";
		
		public PlayerClientLogCommand(string playerId, JSONObject message, AbstractCommand<PlayerClientLogRequest, PlayerClientLogResponse>.OnCompleteCallback callback)
			: base(ACTION, new PlayerClientLogRequest(), new PlayerClientLogResponse())
		{
			Request.PlayerId = playerId;
			Request.Message = message;
			AddCompleteCallback( callback );
		}
		
		public override CommandSimulationType SimulationType
		{
			get { return CommandSimulationType.None; }
		}
		
		public override OnCompleteAction OnFailure(uint status)
		{
			// Returns Ok for every status, unlike the keep-alive command, which does so only for
			// 99.
			return OnCompleteAction.Ok;
		}	
		
		public override CommandResponse SimulateResponse ()
		{
			return Response;
		}
		
		public static void SendToServer(JSONObject obj)
		{
			if (obj == null)
				return;
			
			GamePlayer player = Service.Get<GamePlayer>();
			IServerAPI api = Service.Get<IServerAPI>();
			if (player != null && api != null)
			{
				string playerId = player.PlayerId;
				// No callback is passed, so nothing is notified when the log request completes.
				PlayerClientLogCommand cmd = new PlayerClientLogCommand(playerId, obj, null);
				api.Enqueue (cmd);
			}
		}
	}
	
	public class PlayerClientLogRequest : PlayerIdRequest
	{
		public JSONObject Message;
		
		public PlayerClientLogRequest()
		{
			
		}
		
		private string GetNetworkReachability()
		{
			// Carrier data maps to cell and local network maps to wifi. Any other value, including
			// not reachable, stays none.
			string reachability = "none";
			NetworkReachability Reach = Application.internetReachability;
			if (Reach == NetworkReachability.ReachableViaCarrierDataNetwork)
				reachability = "cell";
			else if ( Reach == NetworkReachability.ReachableViaLocalAreaNetwork)
				reachability = "wifi";
			return reachability;
		}
		
		public override JSONObject ToJson()
		{
			/* hardware info */
			JSONObject hardwareJson = new JSONObject ();
			hardwareJson["platform"] = Application.platform;
			hardwareJson["model"] = SystemInfo.deviceModel.Trim();
			hardwareJson["osVersion"] = SystemInfo.operatingSystem.Trim ();
			hardwareJson["net"] = GetNetworkReachability();
			// Writes into the caller's Message object itself, so after serialization that object
			// also holds the hardware and gameData keys.
			Message["hardware"] = hardwareJson;

			/*  game data */
			JSONObject gameDataJson = new JSONObject ();
			StringBuilder sb = new StringBuilder();
			// Level stays 0 and content stays empty when either the GameData or the PlayerData
			// service is missing.
			int level = 0;
			GameData gameData = Service.Get<GameData>();
			PlayerData playerData = Service.Get<PlayerData>();
			if (gameData != null && playerData != null)
			{
				level = playerData.GetScalar( "level" );
				var contentGroups = gameData.GetItemsByType<ContentGroupItem>();
				bool firstToken = true;
				// Builds a comma-separated list of the uids of content groups whose player scalar
				// is nonzero. For example, if only groups A and C are set, the result is A,C.
				foreach (ContentGroupItem group in contentGroups)
				{
					int value = playerData.GetScalar(group.Uid);
					if ( value != 0 )
					{
						if ( firstToken )
						{
							sb.Append (string.Format ("{0}", group.Uid));
							firstToken = false;
						}
						else
						{
							sb.Append (string.Format (",{0}", group.Uid));
						}
					}
				}
			}
			// The 00 format pads to two digits, so level 7 is sent as 07.
			gameDataJson["level"] = level.ToString("00"); // must be 2 chars
			gameDataJson["content"] = sb.ToString();
			Message["gameData"] = gameDataJson;
			
			JSONObject json = new JSONObject();	
			json["playerId"] = PlayerId;
			// The message is sent as its serialized string, not as a nested JSON object.
			json["message"] = Message.ToString();
			
			return json;
		}
	}
	
	public class PlayerClientLogResponse : CommandResponse
	{
		public PlayerClientLogResponse() { }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson (json);
		}
	}	
}
