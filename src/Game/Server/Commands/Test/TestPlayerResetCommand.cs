/*
 * Sends the test.player.init action for a player with CreatePlayer set to false; SimulationType
 * reports None and SimulateResponse defers to the base implementation.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Test
{
	public class TestPlayerResetCommand : GameCommand<TestPlayerResetRequest, TestPlayerResetResponse>
	{
		public const string					ACTION						= "test.player.init";
		
		public TestPlayerResetCommand(string playerId, OnCompleteCallback callback)
			: base(ACTION, new TestPlayerResetRequest(), new TestPlayerResetResponse())
		{
			Request.PlayerId = playerId;
			// The constructor takes no creation argument; set Request.CreatePlayer afterwards to
			// send true.
			Request.CreatePlayer = false;

			AddCompleteCallback(callback);
		}
		
		public override CommandSimulationType SimulationType
		{
			get { return CommandSimulationType.None; }
		}

		public override CommandResponse SimulateResponse()
		{
			return base.SimulateResponse();
		}
	}

}
