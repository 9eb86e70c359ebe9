using Princess.Game.Asset;
using Princess.Game.Cameras;
using Princess.Game.Player;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;
using System;
using UnityEngine;

namespace Princess.Game.Data.Items
{
    /// <summary>
    /// Defines a content group (like a location or hero)
    /// </summary>
    public class ContentGroupItem : GameItem
    {
        /// <summary>
        /// Must equal the number of Load calls in LoadConstructionPatchAssets; the callback fires
        /// only once the count reaches this value.
        /// </summary>
        const int ASSETS_TO_LOAD = 4;

        string patchReadyPrefabName;
        string patchMatName;
        string enableParticlePrefabName;
        string disableParticlePrefabName;

        // NOTE: This is an optimization because we're loading multiple assets and want to perform some code after all assets are done loading.
        int assetsLoaded = 0;
        Action AllAssetsLoadedCallback;

        public ContentGroupItem(Row json, Catalog jsonCatalog) : base(json, jsonCatalog)
        {
            InitialWorldStateEntity = json.TryGetString("initialWorldStateEntity");

            TutorialZoomValue = json.TryGetFloat("tutorialZoomValue");
            var tutorialTile = json.TryGetString("tutorialCameraTargetTile");
            if (!string.IsNullOrEmpty(tutorialTile))
            {
                // Expects two space-separated integers, e.g. "-20 55" gives (-20, 55). With a
                // single part the target stays at (0, 0); a non-numeric part throws
                // FormatException.
                string[] parts = tutorialTile.Split(' ');
                if (parts.Length > 1)
                {
                    TutorialCameraTargetTile = new Vector2(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]));
                }
            }
            TerrainTexture = json.TryGetString("terrainTexture");
            MarketTabIcon = json.TryGetString("marketTabIcon");
            MarketItemIcon = json.TryGetString("marketItemIcon");

            IntroMovie = json.TryGetString("introMovie");

            AlternateArtEnable = json.TryGetString("alternateArtEnable");

            LoopAnimationClip = json.TryGetString("ipLoop");

            TutorialFilename = json.TryGetString("tutorialFilename");

            Hidden = json.TryGetBool("hidden");

            // Set the stitch tint color
            StitchTint = Color.white;
            var stitchTintStr = json.TryGetString("stitchTint");
            if (!string.IsNullOrEmpty(stitchTintStr))
            {
                // Parsed as hex RRGGBBAA, e.g. "FF800000" gives red 1.0, green about 0.5, blue 0.
                // A six-digit "FF8000" would shift everything down a byte and read as red 0, green
                // 1.0, blue about 0.5.
                uint rawColor = Convert.ToUInt32(stitchTintStr, 16);
                float red = ((rawColor >> 24) & 0xFF) / 255.0f;
                float green = ((rawColor >> 16) & 0xFF) / 255.0f;
                float blue = ((rawColor >> 8) & 0xFF) / 255.0f;
                StitchTint = new Color(red, green, blue);
                // Alpha is ignored, this is just so the values can all line up.
            }

            PatchReadyParticlePrefab = null;
            patchReadyPrefabName = json.TryGetString("patchReadyParticle");

            PatchConstructMaterial = null;
            patchMatName = json.TryGetString("patchConstructMaterial");

            AlternateArtEnableParticlePrefab = null;
            enableParticlePrefabName = json.TryGetString("alternateArtEnableParticle");

            AlternateArtDisableParticlePrefab = null;
            disableParticlePrefabName = json.TryGetString("alternateArtDisableParticle");
        }

        // "grass"
        public string InitialWorldStateEntity { get; private set; }

        //.75
        public float TutorialZoomValue { get; private set; }

        // -20 55
        public Vector2 TutorialCameraTargetTile { get; private set; }

        // "grasscover"
        public string TerrainTexture { get; private set; }

        // "market_env" from "market_tab"
        public string MarketTabIcon { get; private set; }

        // "market_env" from "env_1"
        public string MarketItemIcon { get; private set; }

        public Color StitchTint { get; private set; }

        /// <summary>
        /// Particle prefab that will be stored and instanced when we need to
        /// show the patch ready particle on all the items in this content group.
        /// It would be performance crippling to have each instance of an
        /// EntityItem load its own particle prefab.
        /// </summary>
        public GameObject PatchReadyParticlePrefab { get; private set; }

        /// <summary>
        /// Material prefab that will be stored and instanced when we need to
        /// show the construction overlay on an item in this content group.
        /// </summary>
        public Material PatchConstructMaterial { get; private set; }

        /// <summary>
        /// When this asset is complete, an intro movie is played.
        /// </summary>
        public string IntroMovie { get; private set; }

        /// <summary>
        /// A scalar name that when set > 0 will switch to the content group's 
        /// alternate art.
        /// </summary>
        public string AlternateArtEnable { get; private set; }

        /// <summary>
        /// In hero assets, an animation clip will be named "ipLoop1" so it knows
        /// what to use for its various states.
        /// This is the name of that clip.
        /// </summary>
        public string LoopAnimationClip { get; private set; }

        /// <summary>
        /// Particle prefab that will be stored and instanced when we need to
        /// play a particle effect on all the items in this content group when
        /// it is switched to its alternate art.
        /// </summary>
        public GameObject AlternateArtEnableParticlePrefab { get; private set; }

        /// <summary>
        /// Particle prefab that will be stored and instanced when we need to
        /// play a particle effect on all the items in this content group when
        /// it is switched back to its main art.
        /// </summary>
        public GameObject AlternateArtDisableParticlePrefab { get; private set; }

        public bool IsLocked
        {
            // Locked when no PlayerData is registered or the scalar named by this group's Uid is
            // zero; any nonzero value unlocks it.
            get { return (Service.Get<PlayerData>() == null || Service.Get<PlayerData>().GetScalar(Uid) == 0); }
        }

        public string TutorialFilename { get; private set; }

        public bool Hidden { get; private set; }
        
        /// <summary>
        /// Does nothing, and never calls the callback, when no AssetManager is registered, so
        /// callers must not depend on it firing.
        /// </summary>
        public void LoadConstructionPatchAssets(Action AllAssetsLoadedCallback)
        {
            if (!Service.IsSet<AssetManager>())
            {
                return;
            }

            this.AllAssetsLoadedCallback = AllAssetsLoadedCallback;
            // Reset so a repeat call counts its own four completions rather than adding to the
            // previous run.
            assetsLoaded = 0;

            // Each loader reports exactly once, whether its name is empty, the asset is missing or
            // it loads, so the count always reaches ASSETS_TO_LOAD if every load call answers.
            LoadMaterial();
            LoadPatchReadyPrefab();
            LoadEnableParticlePrefab();
            LoadDisableParticlePrefab();
        }

        /// <summary>
        /// With "&gt;=", a second LoadConstructionPatchAssets call whose loads overlap the first
        /// can fire the callback early.
        /// </summary>
        private void OnAssetLoaded()
        {
            assetsLoaded++;

            if (assetsLoaded >= ASSETS_TO_LOAD && AllAssetsLoadedCallback != null)
            {
                AllAssetsLoadedCallback();
            }
        }

        private void LoadPatchReadyPrefab()
        {
            if (string.IsNullOrEmpty(patchReadyPrefabName))
            {
                OnAssetLoaded();
                return;
            }
            Service.Get<AssetManager>().LoadAsset<GameObject>(
                patchReadyPrefabName, 
                (assetEntry, prefabGob) =>
                {
                    // A null asset still counts as loaded; the property keeps its previous value,
                    // null on a first load.
                    if (prefabGob == null)
                    {
                        Log.Info("Prefab not yet loaded: {0}", patchReadyPrefabName);
                    }
                    else
                    {
                        PatchReadyParticlePrefab = prefabGob;
                    }
                    OnAssetLoaded();
                }
            );
        }

        private void LoadMaterial()
        {
            if (string.IsNullOrEmpty(patchMatName))
            {
                OnAssetLoaded();
                return;
            }
            Service.Get<AssetManager>().LoadAsset<Material>(
                patchMatName,
                (assetEntry, mat) =>
                {
                    if (mat == null)
                    {
                        Log.Info("Material not yet loaded: {0}", patchMatName);
                    }
                    else
                    {
                        PatchConstructMaterial = mat;
                    }
                    OnAssetLoaded();
                }
            );
        }

        private void LoadDisableParticlePrefab()
        {
            if (string.IsNullOrEmpty(disableParticlePrefabName))
            {
                OnAssetLoaded();
                return;
            }
            Service.Get<AssetManager>().LoadAsset<GameObject>(
                disableParticlePrefabName,
                (assetEntry, prefabGob) =>
                {
                    if (prefabGob == null)
                    {
                        Log.Info("Prefab not yet loaded: {0}", disableParticlePrefabName);
                    }
                    else
                    {
                        AlternateArtDisableParticlePrefab = prefabGob;
                    }
                    OnAssetLoaded();
                }
            );
        }

        private void LoadEnableParticlePrefab()
        {
            if (string.IsNullOrEmpty(enableParticlePrefabName))
            {
                OnAssetLoaded();
                return;
            }

            Service.Get<AssetManager>().LoadAsset<GameObject>(
                enableParticlePrefabName,
                (assetEntry, prefabGob) =>
                {
                    if (prefabGob == null)
                    {
                        Log.Info("Prefab not yet loaded: {0}", enableParticlePrefabName);
                    }
                    else
                    {
                        AlternateArtEnableParticlePrefab = prefabGob;
                    }
                    OnAssetLoaded();
                }
            );
        }

        public override void Init()
        {
            base.Init();

            // The handler is registered only when a scalar name is configured; an empty value
            // means this group never switches art.
            if (!string.IsNullOrEmpty(AlternateArtEnable))
            {
                Service.Get<PlayerData>().RegisterScalarUpdate(AlternateArtEnable, SwitchAlternateArt);
            }
        }

        private void SwitchAlternateArt(string newValue, string oldValue, string scalarUid, int bindId)
        {
            // Values are treated as on/off, so 1 to 2 is no change and toggles nothing. A
            // non-numeric value throws FormatException.
            bool oldVal = !(Convert.ToInt32(oldValue) == 0);
            bool newVal = !(Convert.ToInt32(newValue) == 0);

            // If the new value is different than the old value
            if (oldVal != newVal)
            {
                // Either switch to or from the alternate art
                var entities = new System.Collections.Generic.List<World.Entity>();
                var entityList = Service.Get<Location>().GetEntities<EntityItem>();
                foreach (var kvp in entityList)
                {
                    var entity = kvp.Value;
                    var item = entity.Item;
                    // Each matching entity is flipped rather than set to a state, so entities must
                    // already agree with the old value.
                    if (item.ContentGroup == Uid && item.HasAlternateArt)
                    {
                        entities.Add(entity);
                    }
                }
                for (int i = 0; i < entities.Count; i++)
                {
                    entities[i].ToggleAlternateArt();
                }
            }
        }

        /// <summary>
        /// If the player has not completed the tutorial, then find the tutorial's important tile and move
        /// the camera to that tile.  Each region (i.e. the main forest, the dyen forest) has a different place
        /// where we can restrict the player so they don't see anything THEY haven't built.
        /// </summary>
        public void AdjustCameraForTutorial()
        {
            // TutorialCameraTargetTile and TutorialZoomValue default to zero when the row leaves
            // them out, which moves the camera to tile (0, 0).
            if (!PlayerData.IsTutorialComplete)
            {
                LocationCamera cam = Service.Get<LocationCamera>();
                cam.MoveTo(GameWorld.GetWorldPosition(TutorialCameraTargetTile));
                cam.ZoomToPercent(TutorialZoomValue);
            }
        }
    }
}
