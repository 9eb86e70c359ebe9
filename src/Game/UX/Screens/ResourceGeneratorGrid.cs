/*
 * Fills a scroll grid with entries for the sources that can supply a requested resource, each
 * entry carrying a show-me button. The constructor resolves the grid element and its item
 * template; Enable then stores the resource and character being asked about, clears the grid and
 * rebuilds it from three GameData lookups in a set order: task generators, then entity generators,
 * then facade generators. Each source is filtered and turned into entries through
 * CreateGeneratorGridItem. Clicking an entry's button closes the screen, starts guidance toward
 * the target and passes the show-me uid, task uid and resource uid to the callback given to the
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Fabric;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.UX.Elements;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.UX.Screens
{
    public class ResourceGeneratorGrid
    {
        /// <summary>
        /// Element ids are looked up with the per-screen element prefix placed in front, so one
        /// screen can host grids under different prefixes.
        /// </summary>
        public const string RESOURCE_GENERATOR_GRID = "request_taptip_grid";
        public const string RESOURCE_GENERATOR_GRID_ITEM_TEMPLATE = "request_taptip_grid_item_template";

        /// <summary>
        /// Set by Enable before each rebuild; every filter and cost check below compares against
        /// this value.
        /// </summary>
        private string resourceUid;
        private string characterUid;
        /// <summary>
        /// When true, tasks acted by characterUid are kept if they have outfits; otherwise such
        /// tasks are skipped.
        /// </summary>
        private bool includeThisCharacter;

        private UXGrid resourceGeneratorUXGrid;
        private ScreenBase screen;
        private string elementPrefix;
        /// <summary>
        /// Receives showMeUid, taskUid and resourceUid, in that order, as built by the lambda in
        /// CreateGeneratorGridItem.
        /// </summary>
        private System.Action<string, string, string> showMeCallback;
        /// <summary>
        /// Passed as the sort order of each added item and incremented after use. Enable does not
        /// reset it, so the values keep rising across rebuilds.
        /// </summary>
        private int generatorItemOrder;

        /// <summary>
        /// Within this file, CHARACTER, BUILDING, CONSTRUCTION and MARKET select a lookup strategy
        /// in AddTaskGridItem, while the items that are created are given only TASK or BUILDING.
        /// </summary>
        public enum GeneratorType
        {
            CHARACTER,
            TASK,
            BUILDING,
            CONSTRUCTION,
            MARKET
        };

        /// <summary>
        /// One grid row: an icon, a title, a localized show-me label and a button. The row's
        /// element id is the prefix followed by taskUid.
        /// </summary>
        public class UXResourceGeneratorItem : UXGridItem<ScreenBase>
        {
            private const string ITEM_ICON = "request_taptip_grid_item_icon";
            private const string ITEM_TITLE = "request_taptip_grid_item_title";
            private const string SHOW_ME_BUTTON = "request_taptip_show_button";
            private const string SHOW_ME_TEXT = "request_show_text";
            private const string SHOW_ME_UID = "character_moment_screen_show_me";
            private string elementPrefix;
            private string taskUid;
            private string showMeUid;
            private string generatorTitle;
            private GeneratorType generatorType;
            private System.Action<string, string> showMeCallback;

            public UXResourceGeneratorItem(ScreenBase screen, UXGrid uxItemGrid, string elementPrefix, string taskUid,
                GeneratorType generatorType, string generatorTitle, string showMeUid,
                System.Action<string, string> showMeCallback)
                : base(elementPrefix + taskUid, taskUid, uxItemGrid, screen)
            {
                this.elementPrefix = elementPrefix;
                this.taskUid = taskUid;
                this.showMeUid = showMeUid;
                this.generatorTitle = generatorTitle;
                this.generatorType = generatorType;
                this.showMeCallback = showMeCallback;

                // Binding happens in the constructor, so all fields must be assigned before this
                // call.
                BuildMainElements();
            }

            protected override void BuildMainElements()
            {
                SetIcon();
                SetTextFields();
                SetShowMeButton();
            }

            private void SetIcon()
            {
                UnityEngine.UI.Image itemIcon = grid.GetSubElement<UnityEngine.UI.Image>(elementId, elementPrefix + ITEM_ICON);

                // A row whose bound item has no icon hides the image instead of loading an empty
                // path.
                if (string.IsNullOrEmpty(Item.Icon))
                {
                    itemIcon.gameObject.SetActive(false);
                    return;
                }

                // BUILDING and TASK both load from the Icons folder, and CHARACTER loads from the
                // character folder. MARKET and CONSTRUCTION load nothing, so the image stays
                // active with whatever the template holds.
                switch (generatorType)
                {
                    case GeneratorType.BUILDING:
                        LoadIcon(itemIcon, "UI/Textures/Icons/" + Item.Icon);
                        break;
                    case GeneratorType.CHARACTER:
                        LoadIcon(itemIcon, "UI/Textures/character/" + Item.Icon);
                        break;
                    case GeneratorType.TASK: //mini games
                        LoadIcon(itemIcon, "UI/Textures/Icons/" + Item.Icon);
                        break;
                }
            }

            private void SetTextFields()
            {
                UnityEngine.UI.Text itemTitle = grid.GetSubElement<UnityEngine.UI.Text>(elementId, elementPrefix + ITEM_TITLE);
                itemTitle.text = generatorTitle;

                UnityEngine.UI.Text showMeText = grid.GetSubElement<UnityEngine.UI.Text>(elementId, elementPrefix + SHOW_ME_TEXT);
                // The label text comes from the string table through a fixed key, not from the
                // generator data.
                showMeText.text = Service.Get<StringData>().GetString(SHOW_ME_UID);
            }

            public void EnableShowMeButton(bool interactable)
            {
                // The button is looked up again by id on each call rather than cached, and
                // UpdateButtons calls this for every row.
                UnityEngine.UI.Button btn = grid.GetSubElement<UnityEngine.UI.Button>(elementId, elementPrefix + SHOW_ME_BUTTON);
                btn.interactable = interactable;
            }

            private void SetShowMeButton()
            {
                UnityEngine.UI.Button showMeButton = grid.GetSubElement<UnityEngine.UI.Button>(elementId, elementPrefix + SHOW_ME_BUTTON);
                // Listeners are added once per row at construction; rebuilding the grid creates
                // new rows rather than re-running this on old ones.
                showMeButton.onClick.AddListener(OnShowMeButton);
            }

            private void OnShowMeButton()
            {
                AudioUtils.PlaySound("UI/Button", string.Empty);

                // Clearing the flag after the tutorial update keeps a second click from completing
                // the tutorial segment again.
                if (updateTutorial)
                {
                    screen.tutorialSegmentCompleted = true;
                    screen.UpdateTutorial();
                    updateTutorial = false;
                }

                CharacterTaskScreen taskScreen = screen as CharacterTaskScreen;
                // When the task screen already belongs to the target character, guidance stays
                // inside that screen and the method returns early. In that case the screen is not
                // closed, no world guidance starts and the callback is not invoked.
                if (taskScreen != null && taskScreen.ownerCharacterUid == showMeUid)
                {
                    taskScreen.OutfitToTaskViewGuidance(taskUid);
                    return;
                }

                CharacterUnlockScreen singleScreen = screen as CharacterUnlockScreen;
                if (singleScreen != null)
                {
                    Location location = Service.Get<Location>();
                    if (location != null)
                    {
                        Entity characterToWorkEntity = location.GetFirstEntity(showMeUid);
                        // The HUD is prepared only for a placed entity whose task is not complete,
                        // and then only when it is not ready to collect or the tutorial is
                        // unfinished.
                        if (characterToWorkEntity != null && !characterToWorkEntity.IsTaskComplete)
                        {
                            if (!characterToWorkEntity.IsReadyToCollect || !PlayerData.IsTutorialComplete)
                            {
                                singleScreen.PrepareHudForShowMe();
                            }
                        }
                    }
                }

                // The screen is closed before world guidance starts, and the callback runs last.
                screen.Close(null);
                GuidanceUtil.ResourceShowMe(showMeUid, taskUid);

                if (showMeCallback != null)
                {
                    showMeCallback(showMeUid, taskUid);
                }
            }
        }

        public struct CreateGeneratorGridItemParams
        {
            public string taskUid;
            public GeneratorType generatorType;
            public string generatorTitle;
            public string showMeUid;
            public string resourceUid;
        }

        private void CreateGeneratorGridItem(CreateGeneratorGridItemParams p)
        {
            // The lambda adapts the grid's three-argument callback to the row's two-argument one
            // by capturing this entry's resourceUid.
            UXResourceGeneratorItem uxResourceGeneratorItem = new UXResourceGeneratorItem(screen, resourceGeneratorUXGrid, elementPrefix, p.taskUid, p.generatorType, p.generatorTitle, p.showMeUid, (a, b) => showMeCallback(a, b, p.resourceUid));
            resourceGeneratorUXGrid.AddItem(uxResourceGeneratorItem.UXItem, uxResourceGeneratorItem, generatorItemOrder++, uxResourceGeneratorItem.elementId);

            // The entry whose taskUid matches the screen's tutorial scroll target gets an arrow,
            // and the screen is flagged for a tutorial update.
            if (screen.ScrollViewTutorialUid == p.taskUid)
            {
                uxResourceGeneratorItem.ShowTutorialArrow(null);
                screen.updateTutorial = true;
            }
        }

        /// <summary>
        /// Requires the screen to contain a UXGrid named prefix plus RESOURCE_GENERATOR_GRID and a
        /// template named prefix plus RESOURCE_GENERATOR_GRID_ITEM_TEMPLATE.
        /// </summary>
        public ResourceGeneratorGrid(string elementPrefix, ScreenBase screen, System.Action<string, string, string> showMeCallback)
        {
            this.screen = screen;
            this.elementPrefix = elementPrefix;
            this.showMeCallback = showMeCallback;

            resourceGeneratorUXGrid = screen.GetElement<UXGrid>(elementPrefix + RESOURCE_GENERATOR_GRID);
            resourceGeneratorUXGrid.SetTemplateItem(elementPrefix + RESOURCE_GENERATOR_GRID_ITEM_TEMPLATE);
        }

        public void Enable(string resourceUid, string characterUid, bool includeThisCharacter = false)
        {
            this.characterUid = characterUid;
            this.resourceUid = resourceUid;
            this.includeThisCharacter = includeThisCharacter;
            // Clearing first keeps rows from an earlier resource from mixing with the new ones.
            // The bool from BuildGridData is discarded here.
            resourceGeneratorUXGrid.Clear();
            BuildGridData();
        }

        /// <summary>
        /// Returns true when any of the three sources added at least one row, and false when
        /// GameData is not registered.
        /// </summary>
        private bool BuildGridData()
        {
            GameData gameData = Service.Get<GameData>();
            if (gameData == null)
            {
                return false;
            }

            // request_taptip_visible_requests
            IEnumerable<BaseItem> taskResourceGenerators = gameData.GetTaskResourceGenerators(resourceUid);
            bool taskItemsFound = LoadGridTaskItems(taskResourceGenerators);

            // request_taptip_visible_buildings_produce
            IEnumerable<BaseItem> entityResourceGenerators = gameData.GetEntityResourceGenerators(resourceUid);
            if (entityResourceGenerators != null)
            {
                // Where is lazy, so this filter, including its world lookups, runs again each time
                // the sequence is enumerated. That happens in LoadGridEntityItems and in every
                // Contains check made against it later.
                entityResourceGenerators = entityResourceGenerators.Where(x => IsValidEntityResourceGenerator(x as EntityItem));
            }
            bool entityItemsFound = LoadGridEntityItems(entityResourceGenerators);

            // request_taptip_visible_alternate_buildings_produce
            IEnumerable<BaseItem> facadeResourceGenerators = gameData.GetFacadeResourceGenerators(resourceUid);
            if (facadeResourceGenerators != null)
            {
                // Facades are checked against the already filtered entity list, so a facade is
                // dropped when its parent entity already produced a row for this resource.
                facadeResourceGenerators = facadeResourceGenerators.Where(x => IsValidFacadeResourceGenerator(x as FacadeItem, entityResourceGenerators));
            }
            if (facadeResourceGenerators != null)
            {
                // Only one facade per parent entity survives. For example, facades A1 and A2 of
                // entity A plus B1 of B give A1 and B1; if B was in the entity list, B1 was
                // already removed above and only A1 remains.
                facadeResourceGenerators = facadeResourceGenerators.Where(x => x is FacadeItem).GroupBy(x => (x as FacadeItem).ParentEntityItem).Select(x => x.First());
            }
            bool facadeItemsFound = LoadGridFacadeItems(facadeResourceGenerators, entityResourceGenerators);

            return taskItemsFound || entityItemsFound || facadeItemsFound;
        }

        /// <summary>
        /// Decides whether an unbuilt entity may be offered; a null input, such as a non-EntityItem
        /// cast through as, is rejected.
        /// </summary>
        private bool IsValidEntityResourceGenerator(EntityItem entityItem)
        {
            if (entityItem == null)
            {
                return false;
            }

            // If the entity is already built, then it can always be a resource generator
            if (GetEntityInWorld(entityItem.Uid) != null)
            {
                return true;
            }

            // if any of the entity's cost equals resource uid then the entity is not a valid resource generator
            foreach (string cost in ((IMarketItem)entityItem).Cost)
            {
                int amount;
                string uid;
                GameData.ScalarOperation operation;
                GameData.ParseReward(cost, out amount, out uid, out operation);
                if (uid == resourceUid)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same rule as IsValidEntityResourceGenerator, applied to the facade's parent entity, plus
        /// a duplicate check against the entity generators.
        /// </summary>
        private bool IsValidFacadeResourceGenerator(FacadeItem facadeItem, IEnumerable<BaseItem> entityResourceGenerators)
        {
            if (facadeItem == null)
            {
                return false;
            }

            // Compare parent entities for duplicates.
            if (entityResourceGenerators.Contains(facadeItem.ParentEntityItem))
            {
                return false;
            }

            // If the entity is already built, then it can always be a resource generator
            if (GetEntityInWorld(facadeItem.ParentEntityItem.Uid) != null)
            {
                return true;
            }

            // if any of the entity's cost equals resource uid then the facade is not a valid resource generator
            foreach (string cost in ((IMarketItem)facadeItem.ParentEntityItem).Cost)
            {
                int amount;
                string uid;
                GameData.ScalarOperation operation;
                GameData.ParseReward(cost, out amount, out uid, out operation);
                if (uid == resourceUid)
                {
                    return false;
                }
            }
            return true;
        }

        // This grid takes a list of user request tasks and searches the game world for anything corresponding to
        // the requesting user (character) in a fixed priority order
        private bool LoadGridTaskItems(IEnumerable<BaseItem> generatorList)
        {
            if (generatorList == null)
            {
                return false;
            }

            int itemsFound = 0;
            // Each element is cast to TaskItem by foreach, and the first entry of Characters is
            // taken as the acting character.
            foreach (TaskItem generatorItem in generatorList)
            {
                string actingCharacterUid = generatorItem.Characters[0];
                if (generatorItem.HasAHiddenOutfit())
                {
                    continue;
                }

                // A task acted by the character being asked about is skipped, unless
                // includeThisCharacter is set and the task has outfits.
                if (!(includeThisCharacter && generatorItem.HaveOutfits()) && characterUid == actingCharacterUid)
                {
                    continue;
                }

                if (!generatorItem.IsVisible)
                {
                    continue;
                }

                CharacterItem actingCharacter = Service.Get<GameData>().GetItem(actingCharacterUid) as CharacterItem;

                // creates the first valid grid entry

                bool isTaskAdded = AddTaskGridItem(GeneratorType.CHARACTER, actingCharacterUid, actingCharacter, generatorItem);
                if (isTaskAdded)
                {
                    itemsFound++;
                    continue;
                }

                isTaskAdded = AddTaskGridItem(GeneratorType.BUILDING, actingCharacterUid, actingCharacter, generatorItem);
                if (isTaskAdded)
                {
                    itemsFound++;
                    continue;
                }

                isTaskAdded = AddTaskGridItem(GeneratorType.CONSTRUCTION, actingCharacterUid, actingCharacter, generatorItem);
                if (isTaskAdded)
                {
                    itemsFound++;
                    continue;
                }

                isTaskAdded = AddTaskGridItem(GeneratorType.MARKET, actingCharacterUid, actingCharacter, generatorItem);
                if (isTaskAdded)
                {
                    itemsFound++;
                    continue;
                }
            }

            return (itemsFound > 0);
        }

        /// <summary>
        /// Adds at most one row, titled "character name: task title" (for example "Rose: Bake"),
        /// and returns whether it did. Every row added here uses the TASK type.
        /// </summary>
        private bool AddTaskGridItem(GeneratorType generatorType, string charUid, CharacterItem charItem, TaskItem taskItem)
        {
            EntityItem charGenerator = Service.Get<GameData>().GetCharacterGenerator(charUid);
            string generatorTitle = string.Empty;
            generatorTitle = string.Format("{0}: {1}", charItem.Name, taskItem.Title);

            switch (generatorType)
            {
                case GeneratorType.CHARACTER:
                    // CHARACTER succeeds only when the character itself is placed in the world,
                    // and the show-me then targets the character.
                    Entity charInWorld = GetEntityInWorld(charItem.Uid);
                    if (charInWorld != null)
                    {
                        CreateGeneratorGridItem(new CreateGeneratorGridItemParams
                        {
                            taskUid = taskItem.Uid,
                            generatorType = GeneratorType.TASK,
                            generatorTitle = generatorTitle,
                            showMeUid = charItem.Uid,
                            resourceUid = resourceUid
                        });
                        return true;
                    }
                    break;

                case GeneratorType.BUILDING:
                case GeneratorType.CONSTRUCTION:
                    string uid = string.Empty;

                    // BUILDING looks for the character's generator entity and CONSTRUCTION for its
                    // construct-state entity, but both point the show-me at the generator uid.
                    if (generatorType == GeneratorType.BUILDING)
                    {
                        uid = charGenerator.Uid;
                    }
                    else if (generatorType == GeneratorType.CONSTRUCTION)
                    {
                        uid = charGenerator.ConstructStateUid;
                    }

                    // An empty uid, such as a generator with no construct state, skips the world
                    // lookup and falls through to return false.
                    if (string.IsNullOrEmpty(uid) == false)
                    {
                        Entity bldInWorld = GetEntityInWorld(uid);
                        if (bldInWorld != null)
                        {
                            CreateGeneratorGridItem(new CreateGeneratorGridItemParams
                            {
                                taskUid = taskItem.Uid,
                                generatorType = GeneratorType.TASK,
                                generatorTitle = generatorTitle,
                                showMeUid = charGenerator.Uid,
                                resourceUid = resourceUid
                            });
                            return true;
                        }
                    }
                    break;

                case GeneratorType.MARKET:
                    IMarketItem gen = Service.Get<GameData>().GetItemAs<EntityItem>(charGenerator.Uid);
                    // MARKET offers the generator when it is unlocked and either visible or held
                    // in storage, whether or not it is placed.
                    if (!gen.IsLocked && (!gen.IsHidden || gen.InStorage))
                    {
                        CreateGeneratorGridItem(new CreateGeneratorGridItemParams
                        {
                            taskUid = taskItem.Uid,
                            generatorType = GeneratorType.TASK,
                            generatorTitle = generatorTitle,
                            showMeUid = charGenerator.Uid,
                            resourceUid = resourceUid
                        });
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Returns null when no Location service is registered, so callers treat a missing world
        /// the same as an unplaced entity.
        /// </summary>
        private Entity GetEntityInWorld(string entityUid)
        {
            Location location = Service.Get<Location>();
            if (location == null)
            {
                return null;
            }

            return location.GetFirstEntity(entityUid);
        }

        private bool LoadGridFacadeItems(IEnumerable<BaseItem> facadeGeneratorList, IEnumerable<BaseItem> entityGeneratorList)
        {
            // Facade rows are produced only when the entity list is non-null as well, since that
            // list is needed for the duplicate check.
            if ((facadeGeneratorList == null) || (entityGeneratorList == null))
            {
                return false;
            }

            int itemsFound = 0;
            foreach (FacadeItem facade in facadeGeneratorList)
            {
                // For data warning
                if ((facade != null) && entityGeneratorList.Contains(facade.ParentEntityItem))
                {
                    Log.Warning("Entity {0} and its default facade {1} contain references to the same resource.  Please check Base Data.", facade.ParentEntityItem.Uid, facade.Uid);
                    continue;
                }

                if (facade.IsHidden)
                {
                    // Skip if hidden.
                    continue;
                }

                // Skips facades that have no unlock requirements and are not owned.
                if (!facade.HasUnlockRequirements && !facade.IsOwned)
                {
                    // Skip if locked.
                    continue;
                }

                bool isTaskAdded = AddBuildingGridItem(facade.ParentEntityItem, facade);
                if (isTaskAdded)
                {
                    itemsFound++;
                    continue;
                }
            }

            return (itemsFound > 0);
        }

        private bool LoadGridEntityItems(IEnumerable<BaseItem> generatorList)
        {
            if (generatorList == null)
            {
                return false;
            }

            int itemsFound = 0;
            // Each element is cast to EntityItem, and every success adds one row.
            foreach (EntityItem generatorItem in generatorList)
            {
                bool isTaskAdded = AddBuildingGridItem(generatorItem);
                if (isTaskAdded)
                {
                    itemsFound++;
                }
            }

            return (itemsFound > 0);
        }

        private bool AddBuildingGridItem(EntityItem entityItem, FacadeItem facadeItem = null)
        {
            Location location = Service.Get<Location>();
            // Uids containing "construct" are rejected, as are hidden entities and entities
            // without a uid. Construct states appear only through their parent entity below.
            if ((location == null) || (entityItem == null) || string.IsNullOrEmpty(entityItem.Uid) || entityItem.IsHidden || entityItem.Uid.Contains("construct"))
            {
                return false;
            }

            string uid = entityItem.Uid;
            string genUid = uid;
            string generatorTitle = entityItem.Title;

            Entity bldInWorld = location.GetFirstEntity(genUid);
            if (bldInWorld != null)
            {
                // For a placed entity reached through a facade, the row's uid and show-me target
                // switch to the facade's uid.
                if (facadeItem != null)
                {
                    genUid = facadeItem.Uid;
                }

                // request_taptip_visible_buildings_produce
                CreateGeneratorGridItem(new CreateGeneratorGridItemParams
                {
                    taskUid = genUid,
                    generatorType = GeneratorType.BUILDING,
                    generatorTitle = generatorTitle,
                    showMeUid = genUid,
                    resourceUid = resourceUid
                });
                return true;
            }

            if (!string.IsNullOrEmpty(entityItem.ConstructStateUid))
            {
                Entity bldConstInWorld = location.GetFirstEntity(entityItem.ConstructStateUid);
                if (bldConstInWorld != null)
                {
                    // When only the construct state is placed, the row keeps the entity uid while
                    // the show-me points at the construct-state entity.
                    uid = entityItem.ConstructStateUid;

                    // request_taptip_visible_buildings_produce
                    CreateGeneratorGridItem(new CreateGeneratorGridItemParams
                    {
                        taskUid = genUid,
                        generatorType = GeneratorType.BUILDING,
                        generatorTitle = generatorTitle,
                        showMeUid = uid,
                        resourceUid = resourceUid
                    });
                    return true;
                }
            }

            GameData gameData = Service.Get<GameData>();
            if (gameData == null)
            {
                return false;
            }

            // genUid is still the entity's own uid here, because the facade substitution happens
            // only in the placed branch, which has already returned. Unplaced but buyable entities
            // become TASK rows.
            IMarketItem mtkItem = gameData.GetItemAs<EntityItem>(genUid);
            if (!mtkItem.IsLocked && (!mtkItem.IsHidden || mtkItem.InStorage))
            {
                CreateGeneratorGridItem(new CreateGeneratorGridItemParams
                {
                    taskUid = genUid,
                    generatorType = GeneratorType.TASK,
                    generatorTitle = generatorTitle,
                    showMeUid = genUid,
                    resourceUid = resourceUid
                });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enables or disables every row's show-me button; does nothing before the grid exists.
        /// </summary>
        public void UpdateButtons(bool interactable)
        {
            if (resourceGeneratorUXGrid != null)
            {
                resourceGeneratorUXGrid.ForEachItem<UXResourceGeneratorItem>(generatorItem =>
                {
                    if (generatorItem != null)
                    {
                        generatorItem.EnableShowMeButton(interactable);
                    }
                });
            }
        }
    }
}
