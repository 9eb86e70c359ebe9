/*
 * Turns a catalog row into a character definition and, through the nested Instance, tracks one
 * character's runtime state: whether it is unlocked, which outfits belong to it, and the prefab
 * shown in the world. An Instance takes its unlocked state from a player scalar, or counts as
 * unlocked when no CharacterUnlockItem exists, and while still locked it listens for that scalar
 * to change. When the character module reports a character added, a locked character gets a
 * CharacterUnlockItem.Instance started on its home entity. UnlockCharacter later sends the unlock
 * to the server and, on an accepted reply, completes it locally and sends rewards and analytics.
 * In-world art is loaded on demand, attached to a target entity and torn down again, and the home
 * entity's model is hidden while the art is shown.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using UnityEngine;

using Princess.Game.Asset;
using Princess.Game.BILogging;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Server;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.UX;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class CharacterItem : EntityItem
    {
        public CharacterItem(Row row, Catalog catalog) : base(row, catalog)
        {
            this.Name = row.TryGetString("name");
            this.Portrait = row.TryGetString("portraitTexture");
            this.FullCharacter = row.TryGetString("fullCharacterTexture");
            this.Ui3dAsset = row.TryGetString("ui3dAsset");
            // The minimum wander radius defaults to 1 when the row omits it; the other numeric
            // fields are read without an explicit default.
            this.MinWanderTileRadius = row.TryGetInt("minWanderTileRadius", 1);
            this.WanderTileRadius = row.TryGetInt("wanderTileRadius");
            this.MoveSpeed = row.TryGetInt("moveSpeed");
            this.DefaultOutfit = row.TryGetString("defaultOutfit");
            this.UnlockText = row.TryGetString("unlockText");
        }

        public string Portrait { get; private set; }
        public string FullCharacter { get; private set; }
        public string Ui3dAsset { get; private set; }
        public int MinWanderTileRadius { get; private set; }
        public int WanderTileRadius { get; private set; }
        public float MoveSpeed { get; private set; }
        public List<string> Tasks { get; private set; }
        public string DefaultOutfit { get; private set; }

        /// <summary>
        /// Name and UnlockText keep the raw keys from the row, and their getters resolve the key
        /// through StringData on every read.
        /// </summary>
        private string unlockText;
        public string UnlockText
        {
            get { return Service.Get<StringData>().GetString(unlockText); }
            private set { unlockText = value; }
        }

        private string name;
        public string Name
        {
            get { return Service.Get<StringData>().GetString(name); }
            private set { name = value; }
        }

        /// <summary>
        /// The art comes from the default outfit, not from the character row; an empty string is
        /// returned when that outfit is not found.
        /// </summary>
        public override string InWorldArt
        {
            get
            {
                OutfitItem outfit = Service.Get<GameData>().GetItemAs<OutfitItem>(this.DefaultOutfit);
                return outfit != null ? outfit.InWorldArt : string.Empty;
            }
        }

        public string DefaultOutfitIcon
        {
            get
            {
                OutfitItem outfit;
                if (Service.Get<GameData>().TryGetItem<OutfitItem>(this.DefaultOutfit, out outfit))
                {
                    return outfit.Icon;
                }

                return string.Empty;
            }
        }

        public class Instance
        {
            private string assetName;
            private List<OutfitItem.Instance> outfits = new List<OutfitItem.Instance>();

            public Instance(Entity homeEntity, CharacterItem item)
            {
                this.HomeEntity = homeEntity;
                this.Item = item;
                // The unlocked state must be known before the scalar subscription below, which is
                // only made while the character is still locked.
                InitUnlockedState();

                CharacterModule characterModule = Service.Get<GamePlayer>().GetModule<CharacterModule>();

                if (characterModule != null)
                {
                    // Every Instance adds the same static handler, and each run of that handler
                    // removes one such registration again.
                    characterModule.CharacterAddedEvent += StartCharacterUnlock;
                }

                if (!Unlocked)
                {
                    Service.Get<PlayerData>().ScalarEventHandler(item.Uid).Changed += this.unlockedScalarChanged;
                }

                SetupOutfits();
            }

            public event UnlockHandler UnlockEvent;
            public CharacterItem Item { get; private set; }
            public string Uid { get { return Item.Uid; } }
            public Entity HomeEntity { get; set; }
            public int BusyEntity { get; set; }
            public GameObject InWorldArt { get; set; }
            public bool Unlocked { get; private set; }

            public CharacterUnlockItem.Instance ActiveCharacterUnlockItem { get; private set; }
            public ReadOnlyCollection<OutfitItem.Instance> Outfits { get { return outfits.AsReadOnly(); } }
            public float MoveSpeed { get { return Item.MoveSpeed; } }

            private void InitUnlockedState()
            {
                // A scalar named after the character uid above zero means unlocked; otherwise a
                // character with no CharacterUnlockItem still counts as unlocked, since no unlock
                // exists for it.
                this.Unlocked = Service.Get<PlayerData>().GetScalar(Item.Uid) > 0;

                if (!Unlocked)
                {
                    CharacterUnlockItem characterUnlock = Service.Get<GameData>().GetCharacterUnlockItem(Uid);
                    Unlocked = (characterUnlock == null) ? true : false;
                }
            }

            private void unlockedScalarChanged(string scalar, int oldValue, int newValue)
            {
                // Any value of 1 or more means unlocked, and UnlockEvent fires only when the state
                // flips. Example: a change from 0 to 2 fires it, a change from 2 to 3 does not.
                bool state = newValue >= 1;
                if (Unlocked != state)
                {
                    Unlocked = state;
                    if (UnlockEvent != null)
                    {
                        UnlockEvent();
                    }
                }
            }

            private void SetupOutfits()
            {
                //add default outfit
                OutfitItem defaultOutfit = Service.Get<GameData>().GetItem<OutfitItem>(Item.DefaultOutfit);
                // The default outfit is always first in Outfits, and every outfit is created with
                // the character's RelativeUnlockLevel.
                outfits.Add(new OutfitItem.Instance(defaultOutfit, Item.RelativeUnlockLevel));

                //then find all additinoal outfits for this character
                IEnumerable<OutfitItem> items = Service.Get<GameData>().GetItemsByType<OutfitItem>();
                foreach (OutfitItem item in items)
                {
                    // The default outfit is skipped here so it is not listed twice when its
                    // Character field also names this character.
                    if (item.Character == Uid && item.Uid != Item.DefaultOutfit)
                    {
                        outfits.Add(new OutfitItem.Instance(item, Item.RelativeUnlockLevel));
                    }
                }
            }

            /// <summary>
            /// Runs for whichever character the module reports as added; only a locked character
            /// with a matching unlock item gets an active unlock, which also records the unlock uid
            /// on the home entity and marks it as locked.
            /// </summary>
            private static void StartCharacterUnlock(CharacterItem.Instance character)
            {
                if (!character.Unlocked)
                {
                    // We know our character needs an unlock, now look and see if we have the item
                    CharacterUnlockItem unlock = Service.Get<GameData>().GetCharacterUnlockItem(character.Item.Uid);
                    if (unlock != null)
                    {
                        // Have a character unlock item and need to start it up for this character
                        CharacterUnlockItem.Instance characterUnlockItem = new CharacterUnlockItem.Instance(unlock, character.Item.RelativeUnlockLevel);
                        characterUnlockItem.Init();
                        character.ActiveCharacterUnlockItem = characterUnlockItem;
                        character.HomeEntity.ActiveCharacterUnlock = unlock.Uid;
                        character.HomeEntity.IsCharacterLocked = true;

                        // IsScaledCostZero is true when no cost entry has a positive amount; the
                        // unlock is then sent to the server at once, with no callback.
                        if (characterUnlockItem.IsScaledCostZero)
                        {
                            // Already unlocked... just complete it silently
                            character.UnlockCharacter(characterUnlockItem);
                        }
                    }
                }

                // When we process this the current entity, remove the character added listeners
                CharacterModule characterModule = Service.Get<GamePlayer>().GetModule<CharacterModule>();
                // Removing a static handler takes out a single registration, whichever Instance
                // added it.
                if (characterModule != null)
                {
                    characterModule.CharacterAddedEvent -= StartCharacterUnlock;
                }
            }

            /// <summary>
            /// Only sends the command; every local change happens in the reply handler, and
            /// callback runs only when the reply is accepted.
            /// </summary>
            public void UnlockCharacter(CharacterUnlockItem.Instance characterUnlockItem, System.Action callback = null)
            {
                string playerUid = Service.Get<GamePlayer>().PlayerId;

                PlayerCharacterUnlockCommand command = new PlayerCharacterUnlockCommand(characterUnlockItem.Item.Uid, playerUid,
                                (response) =>
                                {
                                    // Status 0 and status 1011 are both accepted; any other status
                                    // is logged, nothing local changes and callback is not run.
                                    if (response.Status != 0u && response.Status != 1011u)
                                    {
                                        Log.Error("Server API - Unable to complete character unlock {0}. Status Code: {1}", characterUnlockItem.Item.Uid, response.Status);
                                        return;
                                    }

                                    // Apply the task complete response to the local server
                                    this.CompleteCharacterUnlock(characterUnlockItem, this.HomeEntity);

                                    // The reply's rewards are passed to CreateMultipleDoobers at
                                    // the home entity's scene object, so HomeEntity must still be
                                    // set when the reply arrives.
                                    Service.Get<ScreenManager>().CreateMultipleDoobers(this.HomeEntity.SceneObject, response.Rewards(), Vector3.zero);

                                    Service.Get<BI>().SendCharacterUnlockAction(this.Item.Uid, this.Item.GetEventOrContentGroup, this.Item.ContentGroupUnlockLevel.ToString());

                                    // The timing value comes from a player scalar named after the
                                    // character uid followed by _unlock_duration.
                                    int gameplayTime = Service.Get<PlayerData>().GetScalar(string.Format("{0}_unlock_duration", this.Item.Uid));

                                    Service.Get<BI>().SendTimingAction(string.Format("character_unlock_{0}", this.Item.Uid), "character_unlock", gameplayTime, this.Item.Uid);

                                    // The scaled cost is reported with the flag true and the
                                    // unlock item's rewards with false; both are tagged with the
                                    // character's event or content group.
                                    Service.Get<BI>().SendInAppCurrencyActionMultiple(characterUnlockItem.ScaledCost, this.Item.Uid, 1, this.Item.GetEventOrContentGroup, "character_unlock", "consumable", true);

                                    Service.Get<BI>().SendInAppCurrencyActionMultiple(characterUnlockItem.Item.Rewards, this.Item.Uid, 1, this.Item.GetEventOrContentGroup, "character_unlock", "consumable", false);

                                    if (callback != null)
                                    {
                                        callback();
                                    }
                                });

                Service.Get<IServerAPI>().Sync(command);
            }

            /// <summary>
            /// Completion is left to the unlock instance, which detaches its cost listeners. On
            /// success the HomeEntity fields are cleared, not those of owner, and two events fire:
            /// the first carries the character uid and the second the unlock uid.
            /// </summary>
            public bool CompleteCharacterUnlock(CharacterUnlockItem.Instance characterUnlockInstance, Entity owner)
            {
                bool success = characterUnlockInstance.Complete(owner);

                string characterUnlockUid = characterUnlockInstance.Item.Uid;
                if (success)
                {
                    HomeEntity.ActiveCharacterUnlock = string.Empty;
                    this.ActiveCharacterUnlockItem = null;
					HomeEntity.IsCharacterLocked = false;

                    Service.Get<GameEvents>().FireEvent(GameEventType.CHARACTER_UNLOCK_UPDATE, characterUnlockInstance.Item.CharacterUid);
                    Service.Get<GameEvents>().FireEvent(GameEventType.CHARACTER_UNLOCKED, characterUnlockUid);
                }

                return success;
            }

            /// <summary>
            /// Builds the prefab path from the home entity item's in-world art; InWorldArt is set
            /// only inside the load callback, which then places the clone through ShowInWorldArt.
            /// </summary>
            public void LoadInWorldArt(int showTarget)
            {
                Entity homeEntity = HomeEntity;
                if (homeEntity == null)
                {
                    Log.Error("Failed to find HomeEntity: {0} for character: {1}", HomeEntity, Uid) ;
                    return;
                }

                // The path is kept so HideInWorldArt can unload the same asset later.
                assetName = "Art/Prefab/Entity/" + homeEntity.Item.InWorldArt;

                Service.Get<AssetManager>().LoadAsset<GameObject>(assetName,
                    (entry, prefab) =>
                    {
                        if (prefab == null)
                        {
                            Log.Error("Failed to load character inWroldArt asset: {0} for character: {1}", assetName, Uid);
                            return;
                        }

                        // The clone takes the prefab's name, so it does not carry Unity's (Clone)
                        // suffix.
                        InWorldArt = GameObject.Instantiate(prefab) as GameObject;
                        InWorldArt.name = prefab.name;

                        this.ShowInWorldArt(showTarget);

                        Entity entity = HomeEntity;
                        if (entity == null)
                        {
                            Log.Error("Failed to find HomeEntity: {0} for character: {1}", HomeEntity, Uid);
                            return;
                        }

                        entity.SetModelVisible(false);
                    });
            }

            /// <summary>
            /// With no art loaded yet, this hands off to LoadInWorldArt, whose callback calls back
            /// here once the clone exists; a failed load ends there and is not retried.
            /// </summary>
            public void ShowInWorldArt(int target)
            {
                if (InWorldArt == null)
                {
                    this.LoadInWorldArt(target);
                    return;
                }

                // When no entity has this id, the art keeps its current parent, but the home model
                // is still hidden.
                Entity targetEntity = Service.Get<Location>().GetEntity(target);
                if (targetEntity != null)
                {
                    // Attaching with worldPositionStays false and zeroing the local pose snaps the
                    // art onto the target's character attach point.
                    InWorldArt.transform.SetParent(targetEntity.CharacterAttach, false);
                    InWorldArt.transform.localPosition = Vector3.zero;
                    InWorldArt.transform.localRotation = Quaternion.identity;
                }

                Entity entity = HomeEntity;
                if (entity == null)
                {
                    Log.Error("Failed to find HomeEntity: {0} for character: {1}", HomeEntity, Uid);
                    return;
                }

                entity.SetModelVisible(false);
            }

            /// <summary>
            /// Reverses ShowInWorldArt: the clone is detached, deactivated and destroyed, the
            /// prefab is released by its stored path, and the home entity's model is shown again.
            /// </summary>
            public void HideInWorldArt()
            {
                if (InWorldArt == null)
                    return;

                InWorldArt.transform.SetParent(null);
                InWorldArt.SetActive(false);
                UnityUtils.DestroyGameObject(InWorldArt);

                // assetName is set only by LoadInWorldArt, so nothing is unloaded when a load was
                // never started.
                if (!string.IsNullOrEmpty(assetName))
                {
                    Service.Get<AssetManager>().UnloadAsset(assetName);
                }

                Entity entity = HomeEntity;
                if (entity == null)
                {
                    Log.Error("Failed to find HomeEntity: {0} for character: {1}", HomeEntity, Uid);
                    return;
                }

                entity.SetModelVisible(true);
            }

            public delegate void UnlockHandler();
        }
    }
}
