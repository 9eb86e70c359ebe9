/*
 * Spawns particle effects around a placed world entity: a drag effect while it moves, a landing
 * effect, a construct-ready effect taken from its content group, and building appear, depart and
 * facade-change effects. Attach starts loading five prefabs into static fields that every instance
 * of the module shares. Effects built on those prefabs do nothing until their prefab has arrived.
 * Each effect spawns at the owner's position plus its footprint center. Only the drag effect is
 * tracked for removal, through ShowMovementParticles, ClearMovementParticles and Detach.
 */
using UnityEngine;
using Princess.Utils;
using Diagnostics = Princess.Utils.Diagnostics;
using Princess.Game;
using Princess.Game.Asset;
using Princess.Game.Data;
using Princess.Game.Data.Items;


namespace Princess.Game.World.Module {

  public class EntityPlacementEffectsModule : Module<Entity> {

    // Constant
    const string PLACEMENT_EFFECT_PREFAB_PATH = "UI/Prefab/Particle/UI_landAnim";
    const string MOVEMENT_EFFECT_PREFAB_PATH = "UI/Prefab/Particle/UI_dragAnim";
    const string BUILDING_EFFECT_PREFAB_PATH = "UI/Prefab/Particle/BigFX/Prefab/BigFX_BuildingAppears";
    const string BUILDING_DEPART_PREFAB_PATH = "UI/Prefab/Particle/building_depart_particles";
    const string BUILDING_FACADE_CHANGE_PREFAB_PATH = "UI/Prefab/Particle/building_facade_change_effect"; 

    // Shared across all entities
    static GameObject placementEffectPrefab;
    /// <summary>
    /// These stay null until a load callback fills them. Once set, they are reused by every later
    /// instance, and LoadGlobalPrefabs skips them.
    /// </summary>
    static GameObject movementEffectPrefab;
    static GameObject buildingEffectPrefab;
    static GameObject buildingDepartEffectPrefab;
    static GameObject buildingFacadeChangeEffectPrefab;

    // Data
    GameObject movementParticles;
    /// <summary>
    /// Per-instance handles for the building effects. A Create method spawns again only when its
    /// handle compares equal to null, which in Unity includes an object that has since been
    /// destroyed.
    /// </summary>
    GameObject buildingEffect;
    GameObject buildingDepartEffect;
    GameObject buildingFacadeChangeEffect;

    #region Module Implementation

      
    public EntityPlacementEffectsModule() {
    }

    public override void Attach () {
      LoadGlobalPrefabs();
    }

    /// <summary>
    /// Destroys any live drag effect so it does not outlive the module on its entity.
    /// </summary>
    public override void Detach () {
      if (movementParticles != null) {
        RemoveMovementParticles();
      }
    }

    /// <summary>
    /// Static and never reset. After any one prefab fails to load, every later Attach in any
    /// instance skips loading all five, though loads already requested still complete.
    /// </summary>
    static bool encounteredError = false;

    private void LoadGlobalPrefabs() {
      if (encounteredError) return;

      // load particle prefabs as necessary
      if (placementEffectPrefab == null) {
        // The null check stops repeat requests once the prefab is stored. A module attached before
        // the callback has run will request the same asset again.
        Service.Get<AssetManager>().LoadAsset<GameObject>(PLACEMENT_EFFECT_PREFAB_PATH, ( assetEntry, prefabGob ) => {
          if (prefabGob == null) {
            Diagnostics.Log.Error( "Unable to load Prefab: {0}", PLACEMENT_EFFECT_PREFAB_PATH );
            encounteredError = true;
          } else {
            placementEffectPrefab = prefabGob;
          }
        });
      }

      if (movementEffectPrefab == null) {
        Service.Get<AssetManager>().LoadAsset<GameObject>(MOVEMENT_EFFECT_PREFAB_PATH, ( assetEntry, prefabGob ) => {
          if (prefabGob == null) {
            Diagnostics.Log.Error( "Unable to load Prefab: {0}", MOVEMENT_EFFECT_PREFAB_PATH );
            encounteredError = true;
          } else {
            movementEffectPrefab = prefabGob;
          }
        });
      }

      if (buildingEffectPrefab == null) {
        Service.Get<AssetManager>().LoadAsset<GameObject>(BUILDING_EFFECT_PREFAB_PATH, ( assetEntry, prefabGob ) => {
          if (prefabGob == null) {
            Diagnostics.Log.Error( "Unable to load Prefab: {0}", BUILDING_EFFECT_PREFAB_PATH );
            encounteredError = true;
          } else {
            buildingEffectPrefab = prefabGob;
          }
        });
      }
  
      if (buildingDepartEffectPrefab == null) {
        Service.Get<AssetManager>().LoadAsset<GameObject>(BUILDING_DEPART_PREFAB_PATH, ( assetEntry, prefabGob ) => {
          if (prefabGob == null) {
            Diagnostics.Log.Error( "Unable to load Prefab: {0}", BUILDING_DEPART_PREFAB_PATH );
            encounteredError = true;
          } else {
            buildingDepartEffectPrefab = prefabGob;
          }
        });
      }

      if (buildingFacadeChangeEffectPrefab == null) {
        Service.Get<AssetManager>().LoadAsset<GameObject>(BUILDING_FACADE_CHANGE_PREFAB_PATH, ( assetEntry, prefabGob ) => {
          if (prefabGob == null) {
            Diagnostics.Log.Error( "Unable to load Prefab: {0}", BUILDING_FACADE_CHANGE_PREFAB_PATH );
            encounteredError = true;
          } else {
            buildingFacadeChangeEffectPrefab = prefabGob;
          }
        });
      }
    }
    #endregion

  
    public void ShowMovementParticles() {
      // Instantiate a new gob from the character's selection root
      GameObject particleGob = null;

      // If the prefab is not loaded yet, particleGob stays null. The call still destroys any
      // previous effect and leaves the field null.
      if (movementEffectPrefab != null) {
        particleGob = (GameObject)GameObject.Instantiate( movementEffectPrefab, Owner.Position + Owner.FootprintCenter, Quaternion.identity );
        particleGob.name = string.Format("{0}_movementParticle", Owner.UID);
        
        // Passing true keeps the spawn position in world space while moving the effect under the
        // owner's root.
        particleGob.transform.SetParent( Owner.UnityObject.Root, true );
        Vector3 particleScale = Owner.FootprintV3;
        // Only the footprint's horizontal size stretches the effect. For example, a footprint of
        // (3, 2, 4) gives a scale of (3, 1, 4).
        particleScale.y = 1;
        particleGob.transform.localScale = particleScale;      
      }

      // At this point movementParticles still refers to the previous effect, so the old object is
      // destroyed after the new one is built.
      RemoveMovementParticles();
      movementParticles = particleGob;
    }

    /// <summary>
    /// RemoveMovementParticles destroys the object but leaves the field set. This method also nulls
    /// the field.
    /// </summary>
    public void ClearMovementParticles() {
      RemoveMovementParticles();
      movementParticles = null;
    }

    private void RemoveMovementParticles() {
      if (movementParticles == null)
        return;

      movementParticles.transform.SetParent( null );
      // Destroys the object at once rather than at the end of the frame.
      GameObject.DestroyImmediate( movementParticles );
    }

    public void CreatePlacementEffect() {
      // Instantiate a new gob from the character's selection root
      if (placementEffectPrefab != null) {
        // Not stored anywhere, so this module never removes the landing effect. Unlike the drag
        // effect, it takes the full footprint scale, including y.
        GameObject particleGob = (GameObject)GameObject.Instantiate( placementEffectPrefab, Owner.Position + Owner.FootprintCenter, Owner.Rotation );
        particleGob.transform.SetParent( Owner.UnityObject.Root, true );

        particleGob.transform.localScale = Owner.FootprintV3;
      }
    }

    public void CreateConstructReadyEffect() {
      // Returns quietly if there is no content group, no matching item, or no prefab on that item.
      if (string.IsNullOrEmpty( Owner.Item.ContentGroup))
        return;

      ContentGroupItem contentGroupItem = Service.Get<GameData>().GetItem<ContentGroupItem>( Owner.Item.ContentGroup );
      if (contentGroupItem == null)
        return;

      if (contentGroupItem.PatchReadyParticlePrefab == null)
        return;

      // Keeps the prefab's own authored height and takes x and z from the owner. For example, an
      // owner at (10, 0, 5) with the prefab at y 0.5 spawns at (10, 0.5, 5) plus the footprint
      // center.
      float y = contentGroupItem.PatchReadyParticlePrefab.transform.position.y;
      Vector3 targetPosition = new Vector3( Owner.Position.x, y, Owner.Position.z );

      // Instantiate a new gob from the character's selection root
      GameObject particleGob = (GameObject)GameObject.Instantiate( contentGroupItem.PatchReadyParticlePrefab, targetPosition + Owner.FootprintCenter, Owner.Rotation );
      particleGob.transform.SetParent( Owner.UnityObject.Root, true );
      particleGob.transform.localScale = Owner.FootprintV3;

      // GetComponent searches only the clone's root object; playback is then started explicitly.
      ParticleSystem particles = particleGob.GetComponent<ParticleSystem>();  
      particles.Play();    
    }

    public void CreateBuildingEffect() {
      if (buildingEffectPrefab == null) {
        return;
      }

      if (buildingEffect == null) {
        // Neither parented to the owner nor scaled, so it stays in world space where it spawned.
        buildingEffect = (GameObject)GameObject.Instantiate( buildingEffectPrefab, Owner.Position + Owner.FootprintCenter, Owner.Rotation );
      }
    }

    public void CreateBuildingDepartEffect() {
      if (buildingDepartEffectPrefab == null) {
        return;
      }

      if (buildingDepartEffect == null) {
        buildingDepartEffect = (GameObject)GameObject.Instantiate( buildingDepartEffectPrefab, Owner.Position + Owner.FootprintCenter, Owner.Rotation );
      }
    }

    public void CreateBuildingFacadeChangeEffect() {
      if (buildingFacadeChangeEffectPrefab == null) {
        return;
      }
      
      // Follows the same rule as the other building effects: no second copy while the stored one
      // still exists.
      if (buildingFacadeChangeEffect == null) {
        buildingFacadeChangeEffect = (GameObject)GameObject.Instantiate(buildingFacadeChangeEffectPrefab, Owner.Position + Owner.FootprintCenter, Owner.Rotation );    
      }    
    }
  }
}
