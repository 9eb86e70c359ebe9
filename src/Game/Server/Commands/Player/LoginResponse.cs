/*
 * Parses the reply to a login request. The base class reads the envelope first; then this reads
 * the player id and, when present, the A/B test block and a liveness block. The liveness block's
 * lastLoginTime becomes LastLoginTime.
 */
using System;
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	public class LoginResponse : CommandResponse
	{
		public string PlayerID
		{
			get;
			private set;
		}
	
		public JSONObject ABTests
		{
			get;
			private set;
		}
		
		public JSONObject Liveness
		{
			get;
			private set;
		}
		
		public UInt64 LastLoginTime
		{
			get;
			private set;
		}
		
		public LoginResponse() { }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson (json);
			
	    	// With no result object, every property keeps its default, so LastLoginTime stays 0.
	    	if (ResultJSON == null) 
				return;
        
			PlayerID 	= (string)ResultJSON["playerId"];			
			
			if(ResultJSON.ContainsKey("abTests")) 
				ABTests 	= (JSONObject)ResultJSON["abTests"];

			if(ResultJSON.ContainsKey("liveness"))
			{
				Liveness = (JSONObject)ResultJSON["liveness"];			
				if(Liveness != null && Liveness.ContainsKey ("lastLoginTime"))
					LastLoginTime = (UInt64)Liveness["lastLoginTime"];
			}
		}
	}
}
