/*
 * Wraps the consumption of one product on an IAPPlatform as a dispatchable request. Start
 * subscribes to the platform's success and failure events and then calls Consume. Either outcome
 * unsubscribes and raises OnRequestDone, with Error set only on failure. OnRequestComplete fires
 * separately, only when Complete is called.
 */
using UnityEngine;
using Princess.Utils;
using static Princess.Utils.RequestDispatcher;

namespace Princess.Plugin.IAP
{
	public class ConsumeRequest : IRequest
	{
		event RequestCallback _onRequestDone;
		public event RequestCallback OnRequestDone { add { _onRequestDone += value; } remove { _onRequestDone -= value; } }

		event RequestCallback _onRequestComplete;
		public event RequestCallback OnRequestComplete { add { _onRequestComplete += value; } remove { _onRequestComplete -= value; } }

		private IAPPlatform iapPlatform;
		private string productId;
		
		public ConsumeRequest(IAPPlatform iapPlatform, string productId)
		{
			this.iapPlatform = iapPlatform;
			this.productId = productId;
		}

		public string Name => productId;

		public int StartAttempts { get; set; }
		
		public bool ShouldRestart { get; set; }

		public bool IsDone { get; set; }

		public string Error { get; set; }

		public object Result => null;

		public float Progress => 0;
		
		public float StartTime { get; set; }

		public void Start()
		{
			// With no platform, the request fails at once: Error is set and OnRequestDone is
			// raised before Start returns.
			if (iapPlatform == null)
			{
				OnConsumeFailed("Missing iap platform");
				return;
			}
			
			// Handlers are attached before Consume, so a result raised synchronously inside
			// Consume is still caught.
			iapPlatform.OnConsumeSucceeded += OnConsumeSucceeded;
			iapPlatform.OnConsumeFailed += OnConsumeFailed;
			
			iapPlatform.Consume(productId);
		}

		private void OnConsumeSucceeded()
		{
			Stop();
		}

		private void OnConsumeFailed(string error)
		{
			Error = error;
			
			Stop();
		}

		/// <summary>
		/// The platform events carry no product id, so the handlers must be detached here.
		/// Otherwise a later consume result would stop this request again.
		/// </summary>
		public virtual void Stop()
		{
			if (iapPlatform != null)
			{
				iapPlatform.OnConsumeSucceeded -= OnConsumeSucceeded;
				iapPlatform.OnConsumeFailed -= OnConsumeFailed;
			}
			
			// Done is raised for both success and failure, so listeners must check Error to tell
			// them apart.
			if(_onRequestDone != null)
				_onRequestDone(this);
		}

		public virtual void Complete()
		{
			if(_onRequestComplete != null)
				_onRequestComplete(this);
		}

		public void ResetForRetry()
		{
		}
	}
}
