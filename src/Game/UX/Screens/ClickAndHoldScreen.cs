/*
 * Shows a click-and-hold indicator loaded from a prefab. Enable attaches it to a target, fires the
 * animator's Play trigger and starts the progress sound. Abort fires the Abort trigger and stops
 * that sound. An Enable call made before loading is stored, then replayed once the screen loads.
 */
using System;
using UnityEngine;
using Princess.Utils;

namespace Princess.Game.UX.Screens
{
	public class ClickAndHoldScreen : WorldScreen
	{
		private const string PREFAB_PATH = "UI/Prefab/Particle/ui_click_and_hold";

		private Transform deferredEnableTarget;

		private bool enabled;

		private AudioManager audioManager;

		public override string ScreenTypeName
		{
			get
			{
				return "ClickAndHoldScreen";
			}
		}

		public ClickAndHoldScreen() : base("UI/Prefab/Particle/ui_click_and_hold", (Transform)null, true)
		{
		}

		protected override void OnScreenLoaded()
		{
			if (this.deferredEnableTarget != null)
			{
				this.Enable(this.deferredEnableTarget);
				this.deferredEnableTarget = null;
			}
			base.OnScreenLoaded();
			this.audioManager = Service.Get<AudioManager>();
		}

		public void Enable(Transform target)
		{
			if (!this.IsLoaded)
			{
				// The target is kept until OnScreenLoaded replays it, unless Abort clears it
				// first.
				this.deferredEnableTarget = target;
				return;
			}
			if (target == null)
			{
				throw new ArgumentNullException();
			}
			// While the animator is not idle, the request is ignored and the enabled flag stays
			// unchanged.
			if (this.root.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Base Layer.Idle"))
			{
				base.SetTarget(target);
				this.root.GetComponent<Animator>().SetTrigger("Play");
				if (this.audioManager != null)
				{
					this.audioManager.PlaySound("UI/TapHoldProgress", string.Empty);
				}
				this.enabled = true;
			}
		}

		public void Disable()
		{
			this.Abort(false);
		}

		public void Abort(bool playAnimation = true)
		{
			// A pending deferred request is only cancelled, since nothing has played yet.
			if (this.deferredEnableTarget)
			{
				this.deferredEnableTarget = null;
				return;
			}
			if (!this.enabled)
			{
				return;
			}
			this.enabled = false;
			// Disable passes false, so it clears the flag but leaves the animation and sound
			// running.
			if (!playAnimation)
			{
				return;
			}
			if (this.root != null && this.root.GetComponent<Animator>() != null)
			{
				this.root.GetComponent<Animator>().SetTrigger("Abort");
			}
			if (this.audioManager != null)
			{
				this.audioManager.StopSound("UI/TapHoldProgress", string.Empty);
			}
		}
	}
}
