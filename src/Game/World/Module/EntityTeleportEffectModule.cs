/*
 * Plays a teleport particle effect on an entity and slides its animation root vertically, down for
 * a departure and back to zero for an arrival. Attach loads two particle prefabs once into static
 * properties that every instance shares. CreateTeleportEffect spawns the chosen prefab at the
 * owner's footprint, sets a target local position, and subscribes UpdateTeleportTranslation to
 * physics updates. Each update eases the root toward that target and unsubscribes once it is close
 * enough, and Detach also unsubscribes.
 */
using System;
using UnityEngine;
using Princess.Game.Asset;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Events;
using Princess.Game.Player;

namespace Princess.Game.World.Module
{
	public class EntityTeleportEffectModule : Princess.Utils.Module<Entity>
	{
		/// <summary>
		/// Static, so one loaded prefab serves every instance, and it stays null until the asset
		/// manager's load callback sets it.
		/// </summary>
		public static UnityEngine.GameObject TeleportArriveEffectPrefab { get; private set; }
		public static UnityEngine.GameObject TeleportDepartEffectPrefab { get; private set; }

		public const string TELEPORT_ARRIVE_EFFECT_PREFAB_PATH = "UI/Prefab/Particle/char_teleport_arrive_particles";
		public const string TELEPORT_DEPART_EFFECT_PREFAB_PATH = "UI/Prefab/Particle/char_teleport_depart_particles";

		private const float TELEPORT_TRANSLATE_RATE = 0.16f;
		/// <summary>
		/// A departure moves the animation root's local y to -35; an arrival moves it back to 0.
		/// </summary>
		private const float TELEPORT_TRANSLATE_AMOUNT = -35.0f;

		/// <summary>
		/// Static, so a single failed load makes LoadGlobalPrefabs return at once for every
		/// instance afterwards, and neither prefab is requested again.
		/// </summary>
		private static bool encounteredError = false;

		public override void Attach()
		{
			LoadGlobalPrefabs();
		}

		public override void Detach()
		{
			StopUpdateListening();
		}

		private void LoadGlobalPrefabs()
		{
			if( encounteredError )
				return;

			// Skipped when another instance already loaded the prefab; until the callback sets it,
			// CreateTeleportEffect finds null, warns and returns.
			if( TeleportArriveEffectPrefab == null )
			{
				Service.Get<AssetManager>().LoadAsset<GameObject>
				(
					TELEPORT_ARRIVE_EFFECT_PREFAB_PATH,
					( assetEntry, prefabGob ) =>
					{
						if ( prefabGob == null )
						{
							Log.Error("Unable to load Prefab: {0}", TELEPORT_ARRIVE_EFFECT_PREFAB_PATH);
							encounteredError = true;
							return;
						}

						TeleportArriveEffectPrefab = prefabGob;
					}
				);
			}

			if( TeleportDepartEffectPrefab == null )
			{
				Service.Get<AssetManager>().LoadAsset<GameObject>
				(
					TELEPORT_DEPART_EFFECT_PREFAB_PATH,
					( assetEntry, prefabGob ) =>
					{
						if ( prefabGob == null )
						{
							Log.Error("Unable to load Prefab: {0}", TELEPORT_DEPART_EFFECT_PREFAB_PATH);
							encounteredError = true;
							return;
						}

						TeleportDepartEffectPrefab = prefabGob;
					}
				);
			}
		}

		private void StartUpdateListening()
		{
			// The flag keeps the handler from being added twice, which would step the translation
			// twice per physics update.
			if( isTeleportUpdateListening == false )
			{
				isTeleportUpdateListening = true;
				Service.Get<GameEvents>().PhysicsUpdate += UpdateTeleportTranslation;
			}
		}

		private void StopUpdateListening()
		{
			if( isTeleportUpdateListening == true )
			{
				isTeleportUpdateListening = false;
				Service.Get<GameEvents>().PhysicsUpdate -= UpdateTeleportTranslation;
			}
		}

		private void UpdateTeleportTranslation( float deltaTime )
		{
			// The Lerp with 0.16 closes 16% of the remaining gap per update, whatever deltaTime
			// is. For example, y goes 0 → -5.6 → -10.3 on the way to -35.
			this.Owner.AnimationRoot.transform.localPosition = ( Vector3.Lerp( this.Owner.AnimationRoot.transform.localPosition, teleportTarget, TELEPORT_TRANSLATE_RATE ) );
			float delta = ( this.Owner.AnimationRoot.transform.localPosition - teleportTarget ).sqrMagnitude;
			// A squared distance under 0.01 means the root is within 0.1 units of the target.
			if( delta < 0.01f )
				StopUpdateListening();
		}

		public void CreateTeleportEffect( bool isArriving )
		{
			// A hidden owner gets no particle and no translation.
			if( Owner.Visible == false )
				return;

			//Pick the effect prefab
			var prefab = isArriving ? TeleportArriveEffectPrefab : TeleportDepartEffectPrefab;
			if( prefab == null )
			{
				Log.Warning( "Teleport effect prefab was null in CreateTeleportArriveEffect - " + ( isArriving? "Arriving":"Departing" ) );
				return;
			}

			//Create the particle
			GameObject particleGob = (GameObject)UnityEngine.Object.Instantiate( prefab, Owner.Position + Owner.FootprintCenter, Owner.Rotation );
			particleGob.transform.position = Owner.Position + Owner.FootprintCenter;

			//Init the target translate value
			teleportTarget = Owner.AnimationRoot.transform.localPosition;
			if( isArriving )
				teleportTarget.y = 0;
			else
				teleportTarget.y = TELEPORT_TRANSLATE_AMOUNT;

			//Start listening for the update, this will translate the actor up and down
			StartUpdateListening();
		}

		public void CreateTeleportArriveEffect()
		{
			CreateTeleportEffect( true );
		}

		public void CreateTeleportDepartEffect()
		{
			CreateTeleportEffect( false );
		}

		private bool isTeleportUpdateListening = false;
		private Vector3 teleportTarget = Vector3.zero;
	}
}
