/*
 * Builds and manages a normally hidden grid of coloured cells that shows the tiles an entity's
 * footprint would cover while it is being placed. The constructor gets its root object in one of
 * three ways: by cloning another instance, by creating an empty object when no AssetManager is
 * registered, or by instantiating a prefab inside an asset-load callback. Place rebuilds the cells
 * only when the footprint size changes and then shows the grid. It can also snap the grid to the
 * entity's tile and colour each cell from location, chunk, tutorial and content checks. It then
 * reports overall validity to the entity's placement module. Dispose destroys the object and
 * unloads the prefab.
 */
using UnityEngine;

using Princess.Game.Asset;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Player {
  public class FootprintObject {
    // MEMBER VARIABLES ████████████████████████████████████████████████████████
    private const string VISUAL_NAME = "Visual";
    private const string CELL_NAME = "Cell";

    /// <summary>
    /// Null until the prefab load callback assigns it, and it stays null if that load fails; the
    /// members that use it assume it is set.
    /// </summary>
    private GameObject gameObject;
    /// <summary>
    /// Local offset of the previous Visual child, kept so that a rebuilt grid sits where the old
    /// one did.
    /// </summary>
    private Vector3 lastVisualPosition = Vector3.zero;
    /// <summary>
    /// Footprint size the current cells were built for; starting at zero means any nonzero
    /// footprint triggers the first build.
    /// </summary>
    private Vector2 currentFootprintSize = Vector2.zero;

    // TRANSFORM ███████████████████████████████████████████████████████████████
    private Transform visualTransform { get { return this.gameObject.transform.FindChild(FootprintObject.VISUAL_NAME); } }

    // ACCESSORS ███████████████████████████████████████████████████████████████
    public string Name { set { this.gameObject.name = value; } }

    public Vector3 Position {
      get { return this.gameObject.transform.position; }
      set { this.gameObject.transform.position = value; }
    }

    // INITIALIZATION █████████████████████████████████████████████████████████
    public FootprintObject(FootprintObject sourceObject = null) {
      if (sourceObject != null) {
        // The clone copies the source's children, including any built Visual grid, but
        // currentFootprintSize starts at zero, so the first UpdateVisuals replaces that grid.
        this.gameObject = Object.Instantiate(sourceObject.gameObject) as GameObject;
        this.Hide();
      } else if (!Service.IsSet<AssetManager>()) {
        this.gameObject = new GameObject();
        this.Hide();
      } else {
        Service.Get<AssetManager>().LoadAsset<GameObject>(
          "Art/Prefab/FootprintObject",
          delegate (AssetEntry entry, GameObject prefab) {
            if (prefab == null) {
              Log.Error("Failed to load footprint prefab: {0}", "Art/Prefab/FootprintObject");
              return;
            }

            this.gameObject = Object.Instantiate(prefab) as GameObject;
            this.Hide();
          });
      }
    }

    // CLEANUP ████████████████████████████████████████████████████████████████████
    public void Dispose() {
      // NOTE: When Unity closes, we may not have a AssetManager instance.
      if (Service.IsSet<AssetManager>()) {
        if (this.gameObject != null) {
          UnityUtils.DestroyGameObject(this.gameObject);
          this.gameObject = null;
        }

        // The asset is unloaded even when gameObject was already null.
        Service.Get<AssetManager>().UnloadAsset("Art/Prefab/FootprintObject", true);
      }
    }

    // ██████████████████████████████████████████████████████████████████████████
    // █ FUNCTIONALITY ██████████████████████████████████████████████████████████
    // ██████████████████████████████████████████████████████████████████████████

    internal void Place(Entity targetEntity, bool updateCollisionGridColors = true) {
      // Visuals are refreshed before activation so the grid appears at the entity's current size.
      this.UpdateVisuals(targetEntity);
      this.gameObject.SetActive(true);

      if (updateCollisionGridColors)
        this.UpdateCollisionGridColors(targetEntity);
    }

    public void Hide() { this.gameObject.SetActive(false); }

    public void UpdateVisuals(Entity targetEntity) {
      // Both axes are compared, so going from 2x3 to 3x2 rebuilds, while an unchanged size keeps
      // the existing cells and their colours.
      bool needsUpdate = targetEntity.Footprint.x != this.currentFootprintSize.x ||
        targetEntity.Footprint.y != this.currentFootprintSize.y;

      if (needsUpdate) {
        this.currentFootprintSize = targetEntity.Footprint;
        this.ClearVisuals();
        this.CreateVisuals(targetEntity);
      }
    }

    private void ClearVisuals() {
      Transform visualTransform = this.visualTransform;
      this.lastVisualPosition = Vector3.zero;

      if (visualTransform != null) {
        this.lastVisualPosition = visualTransform.localPosition;
        // Detaching first means a later lookup of the Visual name under the root cannot find the
        // old child, even if destruction is not immediate.
        visualTransform.SetParent(null);
        UnityUtils.DestroyGameObject(visualTransform.gameObject);
      }
    }

    private void CreateVisuals(Entity building) {
      GameObject visuals = new GameObject();
      visuals.name = FootprintObject.VISUAL_NAME;
      visuals.transform.SetParent(this.gameObject.transform, false);
      visuals.transform.localPosition = this.lastVisualPosition;

      // The Cell child acts as a template: it is scaled to 10 units to match the 10-unit spacing,
      // then deactivated after the loop so only its copies show.
      var cellFab = this.gameObject.transform.FindChild(FootprintObject.CELL_NAME);
      cellFab.localScale = new Vector3(10f, 10f, 10f);

      // Footprint components are truncated to ints; a 2x3 footprint yields 6 cells, named cell_0_0
      // through cell_1_2.
      for (int y = 0; y < (int)building.Footprint.y; ++y) {
        for (int x = 0; x < (int)building.Footprint.x; ++x) {
          GameObject cellObject = Object.Instantiate(cellFab.gameObject) as GameObject;
          cellObject.name = this.GetCellObjectName(x, y);
          cellObject.transform.SetParent(visuals.transform, false);
          // Each cell is centred in its own 10-unit square; for example, cell (1,2) sits at local
          // (15, 0, 25).
          cellObject.transform.localPosition = new Vector3(
            x * 10f + 5f, 0,
            y * 10f + 5f);

          Renderer renderer = cellObject.GetComponent<Renderer>();

          if (renderer)
            renderer.material.color = Service.Get<UXSettings>().GetColor("footprint.target");

          // Copies are activated explicitly because, after the first build, the template is
          // inactive and clones inherit that state.
          cellObject.SetActive(true);
        }
      }

      cellFab.gameObject.SetActive(false);
    }

    private string GetCellObjectName(int x, int y) {
      return string.Format("cell_{0}_{1}", x, y);
    }

    /// <summary>
    /// The lookup is by name, so coordinates outside the built footprint find no transform.
    /// </summary>
    public Vector3 GetCellPosition(int x, int y) {
      Transform cellTransform = this.visualTransform.FindChild(this.GetCellObjectName(x, y));
      return cellTransform.position;
    }

    private void UpdateCollisionGridColors(Entity targetEntity) {
      // Snaps the root to the world position of the entity's tile, then reads that tile back as
      // the grid origin.
      this.Position = GameWorld.GetWorldPosition(GameWorld.GetTilePosition(targetEntity.Position));
      Location location = Service.Get<Location>();
      Vector2 tilePos = GameWorld.GetTilePosition(this.gameObject.transform.position);

      GamePlayer player = Service.Get<GamePlayer>();
      TutorialModule tutorialModule = (player != null)
        ? player.GetModule<TutorialModule>()
        : null;

      // Tutorial restrictions apply only while the active segment is a
      // PlaceEntityAtLocationSegment.
      PlaceEntityAtLocationSegment segment = (tutorialModule != null)
        ? tutorialModule.ActiveSegment as PlaceEntityAtLocationSegment
        : null;

      bool hasInvalidCell = false;
      for (int x = 0; x < (int)targetEntity.Footprint.x; ++x) {
        for (int y = 0; y < (int)targetEntity.Footprint.y; ++y) {
          Vector2 cellPosition = tilePos + new Vector2(x, y);
          EntityChunkModule chunkModule = location.FindChunkContaining(cellPosition);

          bool locBlocked = location.TileHasCollision(cellPosition);
          bool tutorialBlocked = segment != null && segment.TileHasCollision(cellPosition);
          // A missing or locked chunk, a tile collision or a tutorial block marks the cell invalid
          // and skips the content check.
          if (chunkModule == null || chunkModule.Locked || locBlocked || tutorialBlocked) {
            hasInvalidCell = true;
            this.SetCellColor(x, y, "footprint.invalid");
            continue;
          }

          bool hasContentOccupation =
            location.TileHasContentCollision(cellPosition, targetEntity.Item.ContentGroup);

          if (hasContentOccupation) {
            hasInvalidCell = true;
            this.SetCellColor(x, y, "footprint.invalid");
          } else {
            this.SetCellColor(x, y, "footprint.valid");
          }
        }
      }

      EntityPlacementModule placementModule = targetEntity.GetModule<EntityPlacementModule>();

      // A single invalid cell makes the whole placement invalid.
      if (placementModule != null)
        placementModule.SetPlacementValidity(!hasInvalidCell);
    }

    private void SetCellColor(int x, int y, string cellColor) {
      // Outside play mode the call does nothing and cell colours stay unchanged.
      if (Application.isPlaying) {
        Transform visualTransform = this.visualTransform;
        Transform cellTransform = visualTransform.FindChild(this.GetCellObjectName(x, y));

        if (cellTransform != null) {
          cellTransform.GetComponent<Renderer>().material.color =
            Service.Get<UXSettings>().GetColor(cellColor);
        }
      }
    }

    /// <summary>
    /// Compares object identity against the root, not against its children.
    /// </summary>
    public bool IsEqualTo(GameObject objectToCompare) {
      return this.gameObject == objectToCompare;
    }

    public Transform transform { get { return this.gameObject.transform; } }
  }
}
