/*
 * Base for screens that follow something in the world, targeted either by a Transform or by a
 * SceneObject whose active object supplies an InfoAttach transform. Setting a target registers the
 * screen with the UXScreenUpdater service when that service is set and UseScreenUpdater is true,
 * and clearing it unregisters the screen; Close and Dispose both clear the target.
 * RefreshScreenPosition places the screen at a given screen point with z zeroed.
 */
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.GUI;
using UnityEngine;

namespace Princess.Game.UX.Screens
{
	public abstract class WorldScreen : ScreenBase, System.IDisposable
	{
		public bool UseEntityCenter = true;
		public Vector3 WorldOffset = Vector3.zero;
		private Transform target = null;
		public SceneObject SceneObjectTarget = null;
		public Vector2 screenPoint;
		private bool debugShowSceneObjectTarget;
		public WorldScreen(string prefabPath, Transform target, bool closeOthers = true) :
			base(prefabPath, closeOthers)
		{
			if (target != null)
			{
				SetTarget(target);
			}
		}

		public WorldScreen(string prefabPath, SceneObject target, bool closeOthers = true) :
			base(prefabPath, closeOthers)
		{
			if (target != null)
			{
				SetTarget(target);
			}
		}

		protected virtual bool UseScreenUpdater
		{
			get { return true; }
		}

		public virtual bool CanBeVisible
		{
			get { return true; }
		}

		protected override bool LoadAsync
		{
			get { return true; }
		}

		/// <summary>
		/// An explicit transform wins; otherwise the SceneObject's active InfoAttach is used, and
		/// the result is null when neither is available.
		/// </summary>
		public virtual Transform Target
		{
			get
			{
				if (target != null)
				{
					return target;
				}

				if (SceneObjectTarget != null && SceneObjectTarget.ActiveObject != null)
				{
					return SceneObjectTarget.ActiveObject.InfoAttach;
				}


				return target;
			}
		}

		public override bool FilterEntityInputWhenOpen
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// SetTarget(null) runs after both fields are cleared so that the screen is unregistered
		/// from the updater.
		/// </summary>
		public void ClearTarget()
		{
			target = null;
			SceneObjectTarget = null;
			SetTarget((Transform)null);
		}

		public void SetTarget(Transform trans)
		{
			target = trans;

			if (Service.IsSet<UXScreenUpdater>() && UseScreenUpdater)
			{
				if (target != null)
				{
					Service.Get<UXScreenUpdater>().Register(this);
				}
				else
				{
					Service.Get<UXScreenUpdater>().Unregister(this);
				}
			}
		}

		public void SetTarget(SceneObject obj)
		{
			// Assigning a SceneObject drops any transform target, so this method never leaves both
			// kinds set.
			target = null;
			SceneObjectTarget = obj;
			if (Service.IsSet<UXScreenUpdater>() && UseScreenUpdater)
			{
				if (SceneObjectTarget != null)
				{
					Service.Get<UXScreenUpdater>().Register(this);
				}
				else
				{
					Service.Get<UXScreenUpdater>().Unregister(this);
				}
			}
		}

		/// <summary>
		/// Re-applies the current target so the registration with the updater matches it; a
		/// SceneObject takes precedence over a transform.
		/// </summary>
		public void RefreshTarget()
		{
			if (SceneObjectTarget != null)
			{
				SetTarget(SceneObjectTarget);
			}
			else
			{
				SetTarget(target);
			}
		}

		protected override DepthLayer Layer
		{
			get { return DepthLayer.GAME; }
		}

		protected override void OnScreenLoaded()
		{
			// With a target already present, the updater is asked for an immediate update before
			// base loading completes.
			if (Target != null && Service.IsSet<UXScreenUpdater>())
			{
				Service.Get<UXScreenUpdater>().ForceUpdate(this);
			}

			base.OnScreenLoaded();
		}

		public override void Close(object modalResult = null)
		{
			ClearTarget();
			base.Close(modalResult);
		}

		public void RefreshScreenPosition(Vector3 screenPoint)
		{
			// The parameter is a local copy, so zeroing z here means only x and y of the given
			// point set the position.
			screenPoint.z = 0;
			this.Position = screenPoint;
		}

		public void Dispose()
		{
			ClearTarget();
		}

		public override void DrawGUI()
		{
			base.DrawGUI();
			DebugGUI.Field<Transform>("Transform Target", target);
			DebugGUI.Field("CanBeVisible", CanBeVisible);
			DebugGUI.Field("UseScreenUpdater", UseScreenUpdater);
			if (DebugGUI.Section("  SceneObject", ref debugShowSceneObjectTarget))
			{
				if (SceneObjectTarget != null)
				{
					SceneObjectTarget.DrawGUI();
				}
			}
		}	
	}
}
