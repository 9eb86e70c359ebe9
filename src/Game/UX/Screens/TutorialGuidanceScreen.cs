using Princess.Game.Data;
using Princess.Game.Data.Tables;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;


using UnityEngine;
using UnityEngine.UI;

using LogLevel = Princess.Utils.Diagnostics.LogLevel;

namespace Princess.Game.UX.Screens
{
	public class TutorialGuidanceScreen : WorldScreen
	{
		private const string PREFAB_PATH = "UI/Prefab/tutorial/ui_tutorial_drag";

		private const string BUTTON = "hand_button";

		/// <summary>
		/// Child holding the Animator that plays the hand animation.
		/// </summary>
		private const string ANIMATOR_OBJECT = "ui_tutorial_drag_container";

		private const string TAP_ENTITIES_ANIMATION_NAME = "tapEntities";
		private const string STOP_STATE = "stopState";

		private Button button;

		private Entity owner;
		private Animator animator;

		private string animationName;
		private bool transparentToClicks;

		/// <summary>
		/// owner is dereferenced for its scene object, so it must not be null; a null animationName
		/// falls back to the tap animation.
		/// </summary>
		public TutorialGuidanceScreen(Entity owner, string animationName, bool transparentToClicks) : base(PREFAB_PATH, owner.SceneObject, true)
		{
			this.owner = owner;
			this.animationName = (animationName == null ? TAP_ENTITIES_ANIMATION_NAME : animationName);
			this.transparentToClicks = transparentToClicks;
		}

		protected override DepthLayer Layer
		{
			get { return DepthLayer.TUTORIAL; }
		}

		public override string ScreenTypeName
		{
			get { return "TutorialGuidanceScreen"; }
		}

		/// <summary>
		/// Reports false until loaded, so UpdateAnimatorBools does nothing before the animator is
		/// found.
		/// </summary>
		public override bool Visible
		{
			get
			{
				if (!IsLoaded)
				{
					return false;
				}
				return base.Visible;
			}

			set
			{
				base.Visible = value;

				UpdateAnimatorBools();
			}
		}

		private void UpdateAnimatorBools() 
		{		
			if (Visible && animator != null && animator.isInitialized && animator.isActiveAndEnabled && !string.IsNullOrEmpty(animationName))
			{
				animator.Play(animationName);
			}
		}

		protected override void OnScreenLoaded()
		{
			button = GetElement<Button>(BUTTON);
			button.onClick.AddListener(OnButtonClick);

			if(transparentToClicks)
			{
				MakeClicksPassThrough();
			}

			GameObject animationObject;
			if(TryGetElement(ANIMATOR_OBJECT, out animationObject))
			{
				animator = animationObject.GetComponent<Animator>();
				if (animator != null && animator.isInitialized && animator.isActiveAndEnabled && !string.IsNullOrEmpty(animationName))
				{
					animator.Play(animationName);
				}
				else
				{
					if (animator != null)
					{
						// The format string has only two placeholders, so the isActiveAndEnabled
						// argument is not printed.
						Log.Error("TutorialGuidanceScreen Animator failed to start animation {0}. Animator status: isInitialize {1} isActiveAndEnabled",
						          animationName,
						          animator.isInitialized,
						          animator.isActiveAndEnabled);
					}

					// if animator is null, try again when next frame
					Service.Get<GameEvents>().FrameUpdate += GuidanceScreen_FrameUpdate;
				}
			}

			//Play sound when the hand appears
			Service.Get<AudioManager>().PlaySound("UI/Arrow", "#10 Show Tutorial Hand");

			base.OnScreenLoaded();
		}

		// We will end up here only when there are 3 consequent same segment, and first two is from tount dialog
		// The problem now is: when first dialog segment is finished, first same guidance screen is created and set to visible. 
		// When second dialog segment is finished, it tries to destroy first guidance screen (start the animator) and then new guidance screen is created and set to visible.
		// In Update loop, the animator of new guidance screen is null. The solution is to retry next frame, so it does not depend any certain update order
		private void GuidanceScreen_FrameUpdate(float deltaTime)
		{
			if (animator == null)
			{
				Log.Error("TutorialGuidanceScreen animator is null after screen has loaded");
				Service.Get<GameEvents>().FrameUpdate -= GuidanceScreen_FrameUpdate;
			}
			else
			{
				if (animator.isInitialized && animator.isActiveAndEnabled)
				{
					animator.Play(animationName);
					Service.Get<GameEvents>().FrameUpdate -= GuidanceScreen_FrameUpdate;
				}
			}
		}

		/// <summary>
		/// Clears raycast blocking and interactivity on the root CanvasGroup so taps reach whatever
		/// is beneath the prompt.
		/// </summary>
		private void MakeClicksPassThrough()
		{
			CanvasGroup canvasGroup = root.GetComponent<CanvasGroup>();

			if (canvasGroup == null)
			{
				Log.Error("TutorialGuidanceScreen prefab [UI/Prefab/tutorial/ui_tutorial_drag] doesn't have a CanvasGroup at the root.  Can't make it transparent to clicks");
				return;
			}

			canvasGroup.blocksRaycasts = false;
			canvasGroup.interactable = false;
		}

		private void OnButtonClick()
		{
			Service.Get<AudioManager>().PlaySound("UI/Button", "#11 Button Click - Tutorial Guidance");

			if(owner != null)
			{
				GamePlayer player = Service.Get<GamePlayer>();
				if(player != null)
				{
					TutorialModule module = player.GetModule<TutorialModule>();
					if(module != null)
					{
						// If the tutorial module filters the tap, the click goes no further to the
						// entity.
						if(module.FilterInput(owner, EntityTutorialSegment.InteractionType.Tap))
						{
							return;
						}
					}
				}

				owner.UserClicked(owner.Position);
			}
		}
	}
}
