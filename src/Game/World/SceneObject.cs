/*
 * Manages a world entity's on-screen representation: a root GameObject that holds either a
 * placeholder dummy object or an instance built from an asynchronously loaded prefab, plus an
 * optional sound prefab. The first Show starts the load, and the AssetManager callbacks swap the
 * dummy for the new instance once the prefab arrives, copying state from the dummy and notifying
 * the owning Entity. Unload reverses this by copying state back into the dummy and releasing the
 * assets. The visible flag, set through Visible, decides whether a finished load is kept or
 * dropped at once. A count of finished load callbacks, checked against the expected count, holds
 * back attaching the sound object until both prefabs have arrived, and transparency swaps each
 * renderer's material for a per-renderer copy while remembering the original.
 */
#region

using System;
using System.Collections.Generic;
using Fabric;
using Princess.Game.Asset;
using Princess.Game.World.Module;
using Princess.Game.World.Visibility;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.GUI;
using UnityEngine;

#endregion

namespace Princess.Game.World
{
    public class SceneObject : IVisibilityObject, IDebugGUI
    {
        #region Private members

        /// <summary>
        /// Counts load callbacks received for the model and the sound prefab; AttachSoundObject
        /// compares it with maxPrefabCount, and Unload and Destroy reset it to zero.
        /// </summary>
        private int prefabsLoaded;

        /// <summary>
        /// Number of callbacks expected before the sound object is attached: Load sets it to 2 when
        /// a sound prefab is set, otherwise 1.
        /// </summary>
        private int maxPrefabCount = 1;

        /// <summary>
        /// Original shared materials keyed by renderer instance id; written when a renderer is made
        /// transparent and read back when transparency is cleared.
        /// </summary>
        private readonly Dictionary<int, Material> restoreMaterials = new Dictionary<int, Material>();

        /// <summary>
        /// Static, so it is shared by every SceneObject; the first Load fetches it from Resources,
        /// and it serves as the template for each per-renderer transparent copy.
        /// </summary>
        private static Material transparentMat;

        /// <summary>
        /// Per-renderer copies made by SetTransparentRenderers; they are destroyed when
        /// transparency is cleared or the object is unloaded.
        /// </summary>
        private readonly List<Material> transparentMaterials = new List<Material>();

        private bool isTransparent;

        /// <summary>
        /// Desired visibility; AssetLoaded reads it to decide whether a finished load is kept or
        /// dropped.
        /// </summary>
        private bool visible;

        private bool shadowVisible = true;

        /// <summary>
        /// Also gives the instance UnityObject a null prefab name; Unload resets it after deciding
        /// whether to release the asset.
        /// </summary>
        private bool prefabMissing;

        #endregion

        #region Interface IDebugGUI 

        string IDebugGUI.DisplayName
        {
            get { return "Scene Object"; }
        }

        bool IVisibilityObject.UpdateInfoAttach
        {
            get { return Owner != null; }
        }

        int IVisibilityObject.Priority
        {
            get { return Owner.IsChunk ? 0 : 500; }
        }

        float IVisibilityObject.ResourceImpact
        {
            // Falls back to an impact of 1 while neither a dummy nor an instance is active.
            get { return ActiveObject != null ? ActiveObject.ResourceImpact : 1; }
        }

        void IVisibilityObject.UpdateIndicatorVisibility(bool visible, Vector3 worldPosition, Vector3 screenPosition)
        {
            if (Owner == null)
                return;
            Owner.UpdateIndicatorVisibility(visible, worldPosition, screenPosition);
        }

        string IVisibilityObject.Uid
        {
            // Empty string when the scene object has no owning entity.
            get { return Owner != null ? Owner.UID : string.Empty; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the root GameObject at once, so Position, InstanceId and child parenting work
        /// before any prefab is set or loaded.
        /// </summary>
        public SceneObject(string name)
        {
            VisibilityId = -1;
            VisibilityCullingEnabled = true;
            Name = name;
            RootObject = new GameObject(Name);
        }

        #endregion

        #region public properties

        public bool IsLoaded { get; private set; }

        public bool IsLoading { get; private set; }

        public string Prefab { get; private set; }

        public string Name { get; private set; }

        public string SoundPrefab { get; private set; }     // Store the sound prefab to be attached later

        public string SoundEventName { get; private set; }  // Store the effective sound event

        /// <summary>
        /// Currently active UnityObject
        /// </summary>
        public UnityObject ActiveObject { get; private set; }

        /// <summary>
        /// Copy of ActiveObject containing a loaded entity.
        /// Is created when entity is loaded.
        /// </summary>
        public UnityObject InstanceObject { get; set; }

        /// <summary>
        /// Copy of ActiveObject, that holds a dummy entity.
        /// Dummy is an inanimate version of Entity presented on the maps 
        /// when entity is not fully loaded.
        /// </summary>
        public UnityObject DummyObject { get; set; }

        /// <summary>
        /// The owner of this SceneObject
        /// </summary>
        public Entity Owner { get; set; }

        public GameObject SoundObject { get; set; }

        public GameObject RootObject { get; private set; }

        public bool VisibilityCullingEnabled { get; set; }

        public int VisibilityId { get; set; }

        public bool AlwaysUpdateIndicator { get; set; }

        /// <summary>
        /// Uses the root's id, which stays the same when the dummy and instance are swapped
        /// underneath it.
        /// </summary>
        public int InstanceId
        {
            get { return RootObject.GetInstanceID(); }
        }

        // Makes objects transparent
        public bool IsTransparent
        {
            get { return isTransparent; }
            // The setter never writes isTransparent itself: SetTransparentRenderers sets it after
            // walking the hierarchy and ClearTransparentRenderers resets it, and both act on the
            // current ActiveObject's animation root.
            set
            {
                if (value)
                {
                    SetTransparentRenderers(ActiveObject.AnimationRoot);
                }
                else
                {
                    ClearTransparentRenderers(ActiveObject.AnimationRoot);
                }
            }
        }

        public virtual Vector3 Position
        {
            get
            {
                // Returns zero once the root has been destroyed, because destroyed Unity objects
                // compare equal to null.
                if (RootObject != null && RootObject.transform != null)
                {
                    return RootObject.transform.position;
                }
                return Vector3.zero;
            }
            set
            {
                if (RootObject == null || RootObject.transform == null)
                {
                    return;
                }
                // The root and both child objects are moved, so the instance and the dummy share a
                // position whichever one is active.
                RootObject.transform.position = value;
                if (InstanceObject != null)
                {
                    InstanceObject.Position = value;
                }
                if (DummyObject != null)
                {
                    DummyObject.Position = value;
                }
            }
        }

        public virtual Vector3 Center
        {
            get { return Owner.EntityCenterWorld; }
        }

        public virtual Vector3 Extents
        {
            get { return Owner.FootprintV3; }
        }

        public float Radius
        {
            // Half the diagonal of the footprint in the XZ plane; for example, extents (6, y, 8)
            // give sqrt(36 + 64) / 2 = 5.
            get { return Mathf.Sqrt(Extents.x * Extents.x + Extents.z * Extents.z) / 2; }
        }

        public Vector3 InfoAttach
        {
            get
            {
                // Zero when nothing is active or the active object has no info attach point.
                if (ActiveObject == null || ActiveObject.InfoAttach == null)
                {
                    return Vector3.zero;
                }
                return ActiveObject.InfoAttach.position;
            }
        }

        // Makes Shadows visible
        public bool ShadowVisible
        {
            get { return shadowVisible; }
            set
            {
                // The flag is stored only when it changes and a shadow exists to apply it to;
                // otherwise the call leaves everything as it was.
                if (shadowVisible == value)
                {
                    return;
                }
                if (ActiveObject == null)
                {
                    return;
                }
                if (ActiveObject.Shadow == null)
                {
                    return;
                }
                shadowVisible = value;
                ActiveObject.Shadow.gameObject.SetActive(shadowVisible);
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Unloads the current prefab first, even when the name is unchanged; the new prefab loads
        /// only when the caller asks for it and the name is not empty.
        /// </summary>
        public void SetPrefab(string name, bool load)
        {
            Unload();
            Prefab = name;
            if (!string.IsNullOrEmpty(Prefab) && load)
            {
                Load();
            }
        }

        public void SetSoundPrefab(string name)
        {
            SoundPrefab = name;
        }

        public void SetSoundEvent(string name)
        {
            SoundEventName = name;
        }

        public void SetDummy(GameObject dummy, string name)
        {
            // Wraps the dummy with an empty prefab name; it becomes active only if nothing is
            // active yet, so an instance that has already loaded stays in front.
            DummyObject = new UnityObject(dummy, string.Empty, name);
            DummyObject.SetParent(RootObject);
            if (ActiveObject == null)
            {
                ActiveObject = DummyObject;
            }
        }

        public virtual bool Visible
        {
            get { return visible; }
            set
            {
                // Show or Hide runs only on an actual change, and the field is updated first so
                // that AssetLoaded and VisibilityChanged see the new value.
                bool oldValue = visible;
                visible = value;
                if (oldValue != visible)
                {
                    if (visible)
                    {
                        Show();
                    }
                    else
                    {
                        Hide();
                    }
                }
            }
        }

        public void Show()
        {
            // While a load is pending this returns, and AssetLoaded activates the instance itself
            // because visible is already true.
            if (IsLoading)
            {
                return;
            }
            // The first Show only starts the load; activating the instance and notifying the owner
            // happen later in AssetLoaded.
            if (!IsLoaded)
            {
                Load();
                return;
            }
            if (ActiveObject != null)
            {
                ActiveObject.SetActive(true);
                UpdateShadowObjectState();
            }
            Owner.VisibilityChanged(visible);
        }

        /// <summary>
        /// Reapplies the stored shadow flag after the active object changes or is reactivated,
        /// because ShadowVisible only acts on whichever object was active when it was set.
        /// </summary>
        private void UpdateShadowObjectState()
        {
            if (ActiveObject.Shadow != null)
            {
                ActiveObject.Shadow.gameObject.SetActive(shadowVisible);
            }
        }

        public void Hide()
        {
            // Nothing can be hidden before a load completes; when Visible turns false during a
            // load, AssetLoaded drops the pending load instead.
            if (!IsLoaded || IsLoading)
            {
                return;
            }
            if (ActiveObject != null)
            {
                ActiveObject.SetActive(false);
            }
            Owner.VisibilityChanged(visible);
        }

        public void Load()
        {
            if (IsLoaded || IsLoading)
            {
                return;
            }
            // The transparent template is loaded lazily, once for all SceneObjects.
            if (transparentMat == null)
            {
                transparentMat = (Material)Resources.Load("Art/transparent-entity");
            }
            if (string.IsNullOrEmpty(Prefab))
            {
                // Show also calls Load, so showing a SceneObject that has no prefab set throws
                // here.
                throw new ArgumentException("Prefab is null or empty");
            }
            IsLoading = true;
            if (!string.IsNullOrEmpty(SoundPrefab))
            {
                // The sound prefab is requested before the model; expecting two callbacks makes
                // AttachSoundObject wait until both have arrived, in whichever order.
                maxPrefabCount = 2;
                Service.Get<AssetManager>().LoadAsset<GameObject>(SoundPrefab, SoundAssetLoaded);
            }
            else
            {
                maxPrefabCount = 1;
            }
            Service.Get<AssetManager>().LoadAsset<GameObject>(Prefab, AssetLoaded);
        }

        /// <summary>
        /// Callback for the model prefab. The checks run in order: drop the load if hidden, log a
        /// missing entry, ignore callbacks for other assets or with no load pending, and substitute
        /// a placeholder for a null prefab, then build and activate the instance.
        /// </summary>
        private void AssetLoaded(AssetEntry entry, GameObject prefab)
        {
            // If this is not visible, don't bother going through this load operation, just unload and continue
            if (!this.visible)
            {
                // Stale callbacks, with no load pending or an entry for a different prefab, return
                // without touching the current prefab's asset.
                if (!IsLoading || (entry != null && Prefab != null && entry.Name != Prefab.ToLower()))
                {
                    return;
                }
                // The load is abandoned and the asset released, which leaves the dummy active; a
                // later Show starts a new load.
                this.IsLoading = false;
                this.IsLoaded = false;

                if (this.Prefab != null)
                {
                    Service.Get<AssetManager>().UnloadAsset(this.Prefab, true);
                }

                return;
            }
            if (entry == null)
            {
                Log.Error("No asset entry was found for prefab '{0}'.   Likely, it is in a bundle that has not yet been loaded or not in a bundle at all", new object[]
                {
                    Prefab
                });
                IsLoading = false;
                IsLoaded = false;
                return;
            }
            // Entry names are compared with the lower-cased prefab name, so a prefab set as "Tree"
            // matches an entry named "tree".
            if (entry.Name != Prefab.ToLower())
            {
                return; // entry not done loading... don't concern ourselves
            }
            if (!IsLoading)
            {
                return; // not loading an asset... this is a rogue callback for some reason
            }
            if (prefab == null)
            {
                Log.Error("{0}.EntitySceneModule: failed to load prefab {1}", new object[]
                {
                    Owner.UID, 
                    Prefab
                });
                // Uses a local placeholder asset, and marks Prefab as missing so Unload does not
                // release an asset that was never loaded.
                prefab = Service.Get<AssetManager>().LoadLocalAsset<GameObject>("Art/Prefabs/Entities/missing_asset");
                prefabMissing = true;
            }
            // The active object's id is captured before the swap, so the Location registry can be
            // moved over from the old id.
            int lastInstanceId = ActiveObject.Id;
            InstanceObject = new UnityObject(UnityEngine.Object.Instantiate(prefab) as GameObject, 
                                             prefabMissing ? null : Prefab, string.Format("{0}.prefab", Name));
            if (InstanceObject == null)
            {
                Log.Error("UNABLE IN INSTANTIATE INSTANCE OBJECT {0} --------> AssetLoaded: ", new object[]
                {
                    Name
                });
            }
            InstanceObject.SetParent(RootObject);
            // Copies state from the active dummy into the new instance, then deactivates the old
            // object before activating the new one, so only one is active afterwards.
            InstanceObject.Sync(ActiveObject);
            ActiveObject.SetActive(false);
            ActiveObject = InstanceObject;
            InstanceObject.SetActive(true);
            UpdateShadowObjectState();
            IsLoading = false;
            IsLoaded = true;
            if (Owner != null)
            {
                // The owner is re-registered in Location only if an entity was recorded under the
                // previous id.
                UpdateLocation(lastInstanceId);
                Owner.SceneObjectLoaded();
                if (visible)
                {
                    Owner.VisibilityChanged(visible);
                }
            }
            // Counts the model toward maxPrefabCount; if the sound callback came first, this
            // brings the count to 2 and the sound is attached right here.
            prefabsLoaded++;
            if (!string.IsNullOrEmpty(SoundPrefab))
            {
                AttachSoundObject();
            }

            // Subscribes to LOD material changes so that transparency is reapplied when the LOD
            // generator swaps materials; Unload calls this with false.
            SetMaterialChangeListener(true);
        }

        /// <summary>
        /// Counts the callback even when the prefab is null, and instantiates the sound prefab only
        /// if no SoundObject exists yet.
        /// </summary>
        private void SoundAssetLoaded(AssetEntry entry, GameObject prefab)
        {
            prefabsLoaded++;
            if (SoundObject == null)
            {
                if (prefab == null)
                {
                    Log.Error("SoundAssetLoaded sent a null prefab.   Asset name = {0}", entry == null ? "Null Asset Entry" : entry.Name);
                    return;
                }
                SoundObject = UnityEngine.Object.Instantiate(prefab) as GameObject;
            }
            AttachSoundObject();
        }

        public void PlayAmbientSound()
        {
            if (SoundObject == null)
            {
                return;
            }
            Service.Get<AudioManager>().PlayAmbientSound(SoundEventName, SoundObject);
        }

        private void AttachSoundObject()
        {
            // Waits for every expected callback; with a sound prefab, maxPrefabCount is 2, so the
            // first of the two callbacks returns here and the second carries on.
            if (prefabsLoaded < maxPrefabCount)
            {
                return;
            }
            if (InstanceObject == null || SoundObject == null)
            {
                Log.Warning("INSTANCE OBJECT: {0} SOUND OBJECT: {1} ------->AttachSoundObject", new object[]
                {
                    InstanceObject,
                    SoundObject
                });
                return;
            }
            // The sound is not attached while the owner is in placement mode.
            if (Owner.HasModule<EntityPlacementModule>())
            {
                EntityPlacementModule placementModule = Owner.GetModule<EntityPlacementModule>();
                if (placementModule != null && placementModule.PlacementModeActive)
                {
                    return;
                }
            }
            // Parents the sound object under the instance's model at its origin, so it follows the
            // model.
            SoundObject.transform.SetParent(InstanceObject.Model);
            SoundObject.transform.localPosition = Vector3.zero;
            // attach a sound trigger for ambient sounds
            Transform trans = SoundObject.transform.FindChild("Ambience");
            if (trans != null && !string.IsNullOrEmpty(SoundEventName))
            {
                // A new trigger is set to fire the event on Awake, while an existing trigger
                // causes the event to be played directly.
                if (trans.gameObject.GetComponent<EventTrigger>() == null)
                {
                    EventTrigger tr = trans.gameObject.GetComponent<EventTrigger>() ??
                                      trans.gameObject.AddComponent<EventTrigger>();
                    tr._eventTriggerType = EventTriggerType.Awake;
                    tr._eventName = SoundEventName;
                }
                else
                {
                    PlayAmbientSound();
                }
            }
            else
            {
                Log.Warning("UNABLE TO ATTACH SOUND TRIGGER TO TRANSFORM {0}: WITH SOUND EVENT: {1} ------->AttachSoundObject", new object[]
                {
                    trans,
                    SoundEventName
                });
            }
            // Entity sounds are initialized even when no ambient trigger was attached.
            Service.Get<AudioManager>().InitializeEntitySounds(SoundObject);
        }

        /// <summary>
        /// Only the "Ambience" child's event is stopped; nothing happens without a sound event
        /// name.
        /// </summary>
        private void StopAmbientSound()
        {
            if (SoundObject == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(SoundEventName))
            {
                Transform targetObject = SoundObject.transform.FindChild("Ambience");
                if (targetObject != null)
                {
                    if (
                        !Service.Get<AudioManager>().RemoveAmbientSound(SoundEventName,
                                                                        targetObject.gameObject))
                    {
                        Log.Warning("Unable to stop ambient sound for sound event: " + SoundEventName);
                    }
                }
            }
        }

        /// <summary>
        /// Unloads the same sound event from the "Ambience" and "Select" children when they are
        /// present; a missing child is skipped silently, while a failed unload is logged.
        /// </summary>
        private void UnloadSounds()
        {
            if (SoundObject == null || string.IsNullOrEmpty(SoundEventName))
            {
                return;
            }
            Transform ambientTransform = SoundObject.transform.FindChild("Ambience");
            if (ambientTransform != null)
            {
                if (!Service.Get<AudioManager>().UnloadSound(SoundEventName, ambientTransform.gameObject))
                {
                    Log.Warning("Unable to unload Ambient sound for sound event: " + SoundEventName);
                }
            }
            Transform selectTransform = SoundObject.transform.FindChild("Select");
            if (selectTransform != null)
            {
                if (!Service.Get<AudioManager>().UnloadSound(SoundEventName, selectTransform.gameObject))
                {
                    Log.Warning("Unable to unload Select sound for sound event: " + SoundEventName);
                }
            }
        }

        private void UpdateLocation(int lastInstanceId)
        {
            if (Owner == null)
            {
                return;
            }
            Location loc = Service.Get<Location>();
            if (loc.GetEntity(lastInstanceId) != null)
            {
                loc.UpdateEntityGameObject(lastInstanceId, Owner);
            }
        }

        /// <summary>
        /// Called with true after a load completes and with false at the end of Unload, so each
        /// attach is paired with a detach.
        /// </summary>
        private void SetMaterialChangeListener(bool attach)
        {
            if (Owner.UnityObject.Root != null)
            {
                LodSubMeshGenerator lodSub = ActiveObject.Root.GetComponent<LodSubMeshGenerator>();
                if (lodSub)
                {
                    // this assumes there can only ever be ONE lodSubMeshGenerator.   If this changes, we will need
                    // to modify how this is stored
                    if (attach)
                    {
                        lodSub.OnLodMaterialChange += OnMaterialChange;
                    }
                    else
                    {
                        lodSub.OnLodMaterialChange -= OnMaterialChange;
                    }
                }
            }
        }

        private void OnMaterialChange()
        {
            // Reapplies only while transparent; SetTransparentRenderers skips renderers that
            // already carry the transparent copy by comparing material names.
            if (isTransparent)
            {
                SetTransparentRenderers(ActiveObject.AnimationRoot);
            }
        }

        private void SetTransparentRenderers(Transform t)
        {
            if (transparentMat == null)
            {
                Log.Warning("Transparent entity material not loaded!");
                return;
            }

            if (t == null)
            {
                Log.Warning("Attempt to set entity {0} transparent with null transform", this);
                return;
            }

            // A renderer under a parent named "shadow" is left untouched, and so is its whole
            // subtree, because the recursion stops here.
            if (t.parent != null && t.parent.name == "shadow")
            {
                return;
            }

            Renderer render = t.GetComponent<Renderer>();
            if (render != null)
            {
                // Each renderer gets a fresh copy that carries its own main texture; the copy
                // keeps the template's name, which the check below uses to detect renderers
                // already converted.
                Material tempTransparent = new Material(transparentMat);
                if (!tempTransparent.HasProperty("_MainTex"))
                {
                    Log.Error("Transparent entity material not loaded! missing \"_MainTex\" property");
                    return;
                }

                if (render.sharedMaterial == null)
                {
                    Log.Warning("Attempt to set entity {0} transparent but it has no material", this);
                }
                // if we already have this same material then we already set the transparent images
                else if (render.sharedMaterial.name != tempTransparent.name)
                {
                    tempTransparent.SetTexture("_MainTex", render.sharedMaterial.GetTexture("_MainTex"));
                    transparentMaterials.Add(tempTransparent);
                    // The original is remembered by renderer instance id so that clearing can
                    // restore it.
                    restoreMaterials[render.GetInstanceID()] = render.sharedMaterial;
                    render.sharedMaterial = tempTransparent;
                }
            }

            foreach (Transform child in t)
            {
                SetTransparentRenderers(child);
            }
            // Set by every call that reaches this point, including recursive ones; the early
            // returns above leave the flag unchanged.
            isTransparent = true;
        }

        private void ClearTransparentRenderers(Transform t)
        {
            // if not transparent, return
            if (!isTransparent)
            {
                return;
            }

            // Restores the original materials first, then destroys every transparent copy and
            // clears the list.
            ClearTransparentRenderersRecursive(t);
            for (int i = 0; i < transparentMaterials.Count; i++)
            {
                UnityEngine.Object.Destroy(transparentMaterials[i]);
            }
            transparentMaterials.Clear();
            isTransparent = false;
        }

        private void ClearTransparentRenderersRecursive(Transform t)
        {
            Renderer render = t.GetComponent<Renderer>();
            if (render != null)
            {
                Material restoreMat;
                if (restoreMaterials.TryGetValue(render.GetInstanceID(), out restoreMat))
                {
                    // Destroys the material currently on the renderer before putting the saved
                    // original back; renderers with no saved entry are left as they are.
                    UnityEngine.Object.Destroy(render.sharedMaterial);
                    render.sharedMaterial = restoreMat;
                }
            }

            foreach (Transform child in t)
            {
                ClearTransparentRenderersRecursive(child);
            }
        }

        public void Unload()
        {
            // Returns when nothing is loaded or pending, so a second call does nothing.
            if (!IsLoaded && !IsLoading)
            {
                return;
            }

            for (int i = 0; i < transparentMaterials.Count; i++)
            {
                UnityEngine.Object.Destroy(transparentMaterials[i]);
            }
            transparentMaterials.Clear();

            //independently destroy audio source
            UnloadAudio();

            // When the instance is active, its state is copied back into the dummy, the instance
            // is detached from the root and destroyed, and the dummy is shown in its place.
            if (ActiveObject != null && ActiveObject != DummyObject)
            {
                DummyObject.Sync(ActiveObject);
                ActiveObject.SetActive(false);
                ActiveObject.Root.SetParent(null);
                InstanceObject.Destroy();
                InstanceObject = null;
                ActiveObject = DummyObject;
                ActiveObject.SetActive(true);
            }

            // A placeholder was loaded locally rather than through Prefab, so it is not released.
            if (Prefab != null && !prefabMissing)
            {
                Service.Get<AssetManager>().UnloadAsset(Prefab, true);
            }
            prefabMissing = false;

            if (SoundPrefab != null)
            {
                Service.Get<AssetManager>().UnloadAsset(SoundPrefab, true);
            }
            IsLoaded = false;
            IsLoading = false;
            // Counters are reset so the next Load starts a fresh callback count.
            prefabsLoaded = 0;
            maxPrefabCount = 1;

            SetMaterialChangeListener(false);
        }

        /// <summary>
        /// Unloads audio and assets, then destroys the instance, dummy and root objects and clears
        /// the references.
        /// </summary>
        public void Destroy()
        {
            UnloadAudio();
            Unload();
            if (InstanceObject != null)
            {
                InstanceObject.Destroy();
            }
            if (DummyObject != null)
            {
                DummyObject.Destroy();
            }
            if (RootObject != null)
            {
                UnityUtils.DestroyGameObject(RootObject);
            }
            if (IsLoaded)
            {
                if (!string.IsNullOrEmpty(Prefab))
                {
                    Service.Get<AssetManager>().UnloadAsset(Prefab, true);
                }
            }
            InstanceObject = null;
            DummyObject = null;
            ActiveObject = null;
            IsLoaded = false;
            IsLoading = false;
            prefabsLoaded = 0;
            maxPrefabCount = 1;
        }

        /// <summary>
        /// Unloads audio source. Can be called independently from Unload()
        /// </summary>
        public void UnloadAudio()
        {
            // Stops and unloads the ambient and select sounds before the GameObject is destroyed.
            if (SoundObject != null)
            {
                StopAmbientSound();
                UnloadSounds();

                UnityUtils.DestroyGameObject(SoundObject);
            }
        }

        #endregion

        #region IDebugInterface

        /// <summary>
        /// Draws the active and dummy sections; before a load completes these are usually the same
        /// object.
        /// </summary>
        public void DrawGUI()
        {
            DebugGUI.Field("SceneObject:", Name);
            DebugGUI.Field("  Instance Id", InstanceId);
            DebugGUI.Field("  Vis Id", VisibilityId);
            DebugGUI.ToggleField("  Loaded", IsLoaded);
            DebugGUI.ToggleField("  Loading", IsLoading);
            DebugGUI.Field("  Prefab", Prefab);

            DebugGUI.Space(10);
            DebugGUI.Label("  Active:");
            ActiveObject.DrawGUI();
            DebugGUI.Space(10);
            DebugGUI.Label("  Dummy:");
            DummyObject.DrawGUI();
        }

        #endregion
    }
}
