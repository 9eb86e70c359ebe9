/*
 * Defines two player commands that share this file. The roads update sends a sorted map of integer
 * keys to integer deltas, as a JSON object keyed by each key's string form; its simulation returns
 * the response unchanged. The screen-acknowledge command sends a scalar uid. It simulates by
 * setting that scalar to 0 in the response delta.
 */
using System.Collections.Generic;
using Boomlagoon.JSON;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
	public class PlayerRoadsUpdateCommand : GameCommand<PlayerRoadsUpdateRequest, PlayerRoadsUpdateResponse>
	{
		public const string ACTION = "player.roads.update";
		
		public PlayerRoadsUpdateCommand(SortedDictionary<int, int> roadDeltas, string playerId, AbstractCommand<PlayerRoadsUpdateRequest, PlayerRoadsUpdateResponse>.OnCompleteCallback callback)
			: base(ACTION, new PlayerRoadsUpdateRequest(), new PlayerRoadsUpdateResponse())
		{
			Request.RoadDeltas = roadDeltas;
			Request.PlayerId = playerId;
			AddCompleteCallback( callback );
		}
		
		public override CommandResponse SimulateResponse()
		{
			return Response;
		}
	}
	
	public class PlayerRoadsUpdateRequest : PlayerIdRequest
	{
		public PlayerRoadsUpdateRequest()
		{
			
		}
		/// <summary>
		/// A SortedDictionary is walked in ascending key order, so the JSON entries are added in
		/// key order.
		/// </summary>
		public SortedDictionary<int, int> RoadDeltas { get; set; }
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			
			json["playerId"]  	 = PlayerId;
			// When RoadDeltas is null the roadDeltas field is left out; an empty map still sends
			// an empty object.
			if(RoadDeltas != null)
			{
				JSONObject jsonArray = new JSONObject();
				foreach(KeyValuePair<int, int> pair in RoadDeltas)
				{
					// JSON object keys are strings, so each int key is converted. For example, {3:
					// -1, 12: 2} becomes {"3":-1,"12":2}.
					jsonArray.Add(pair.Key.ToString(), pair.Value);
				}
				
				json["roadDeltas"] = jsonArray;
			}
			
			return json;
		}
	}
	
	public class PlayerRoadsUpdateResponse : CommandResponse
	{
		public PlayerRoadsUpdateResponse() { }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson (json);
		}
	}
	
	public class PlayerScreenAcknowledgeViewedCommand : GameCommand<PlayerScreenAcknowledgeViewedRequest, PlayerScreenAcknowledgeViewedResponse>
	{
		public const string ACTION = "player.screen.acknowledge.viewed";
		
		public PlayerScreenAcknowledgeViewedCommand(string scalarUid, string playerId, AbstractCommand<PlayerScreenAcknowledgeViewedRequest, PlayerScreenAcknowledgeViewedResponse>.OnCompleteCallback callback)
			: base(ACTION, new PlayerScreenAcknowledgeViewedRequest(), new PlayerScreenAcknowledgeViewedResponse())
		{
			Request.ScalarUid = scalarUid;
			Request.PlayerId = playerId;
			AddCompleteCallback( callback );
		}
		
		public override CommandResponse SimulateResponse()
		{
			// Uses SetScalar with 0 rather than ModifyScalar, so the simulated value is 0 whatever
			// it was before.
			Response.Messages.Delta.SetScalar( Request.ScalarUid, 0 );
			
			return Response;
		}
	}
	
	public class PlayerScreenAcknowledgeViewedRequest : PlayerIdRequest
	{
		public PlayerScreenAcknowledgeViewedRequest()
		{
			
		}
		
		public string ScalarUid { get; set; }
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			
			json["playerId"]  	 = PlayerId;
			
			// A null uid is left out of the payload.
			if(ScalarUid != null)
				json["scalarUid"]  = ScalarUid;
			
			return json;
		}
	}
	
	public class PlayerScreenAcknowledgeViewedResponse : CommandResponse
	{
		public PlayerScreenAcknowledgeViewedResponse() { }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson (json);
		}
	}
}
