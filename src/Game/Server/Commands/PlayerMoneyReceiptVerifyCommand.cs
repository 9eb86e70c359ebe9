/*
 * Verifies a purchase receipt with the server. SimulateResponse returns the response unchanged and
 * does not set the OK status that GameCommand's version sets. OnFailure logs status 923 (already
 * consumed) and 922 (too old) and treats both as Ok, with no BI event. Other statuses go through
 * GameCommand.OnFailure, which sends a throttled BI event and yields Desync.
 */
using Boomlagoon.JSON;

using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using Princess.Game.BILogging;


namespace Princess.Game.Server.Commands
{
	public class PlayerMoneyReceiptVerifyCommand : GameCommand<PlayerMoneyReceiptVerifyRequest, PlayerMoneyReceiptVerifyResponse>
	{
		public const string ACTION = "player.moneyReceipt.verify";
		private const uint RECEIPT_TOO_OLD_STATUS = 922;
		private const uint RECEIPT_CONSUMED_STATUS = 923;

		#region MessageCommand Overrides
		public override CommandSimulationType SimulationType
		{
			get
			{
				return CommandSimulationType.None;
			}
		}

		/// <summary>
		/// Overrides the base version so that no status is written locally.
		/// </summary>
		public override CommandResponse SimulateResponse()
		{
			return Response;
		}

		public override OnCompleteAction OnFailure (uint status)
		{
			if(status == RECEIPT_CONSUMED_STATUS)
			{
				Log.Info("PlayerMoneyReceiptVerifyCommand: Already Consumed");
				return OnCompleteAction.Ok;
			}
			else if(status == RECEIPT_TOO_OLD_STATUS)
			{
				Log.Error("PlayerMoneyReceiptVerifyCommand: Receipt Too Old");
				return OnCompleteAction.Ok;
			}
			return base.OnFailure (status);
		}

		#endregion

		#region Constructors
		/// <summary>
		/// priceCurrencyCountry is stored in ExtraContext; extraParams is optional, and a null
		/// value is left out of the JSON.
		/// </summary>
		public PlayerMoneyReceiptVerifyCommand(string playerId, string receipt, string priceCurrencyCountry, string vendorKey, string platformName, OnCompleteCallback callback, string extraParams = null) : base(ACTION, new PlayerMoneyReceiptVerifyRequest(), new PlayerMoneyReceiptVerifyResponse())
		{
			Request.Receipt = receipt;
			Request.VendorKey = vendorKey;
			Request.PlatformName = platformName;
			Request.ExtraParams = extraParams;
			Request.ExtraContext = priceCurrencyCountry;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}
		#endregion
	}
}
