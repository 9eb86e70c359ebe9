/*
 * Describes an outfit read from a catalog row and ties it to its character and unlock conditions
 * through services looked up at call time. ContentGroup and IsDefaultOutfit find the character
 * item in GameData by the Character uid. HasUnlockRequirements adds an entity check and a task
 * check on top of the base result. The nested Instance reports availability to BI and watches the
 * player's scalar keyed by the outfit uid; when that scalar reaches the crafted threshold it fires
 * OUTFIT_CRAFTED and stops listening.
 */
namespace Princess.Game.Data.Items
{
    using System;

    using Princess.Game.Events;
    using Princess.Game.World;
    using Princess.Utils;
    using Princess.Utils.Diagnostics;
    using Princess.Utils.MetaData;

    using UnityEngine;

#pragma warning disable SA1649 // File name should match first type name
    public class OutfitItem : FacadeItem
    {
        public OutfitItem(Row row, Catalog catalog)
            : base(row, catalog)
        {
            this.FullPortrait = row.TryGetString("fullPortrait");
            this.LowResPortrait = row.TryGetString("lowResPortrait");
            this.Character = row.TryGetString("character");
            this.EntityUnlockRequirement = row.TryGetString("entityUnlockRequirement");
            this.CraftMoment = row.TryGetString("craftMoment");
            this.Animation = row.TryGetString("animation");
        }

        public string FullPortrait { get; private set; }

        public string LowResPortrait { get; private set; }

        public string Character { get; private set; }

        public string CraftMoment { get; private set; }

        public string EntityUnlockRequirement { get; private set; }

        public string Animation { get; private set; }

        public override string ContentGroup
        {
            get
            {
                // An outfit without a character is logged as an error and falls through to the
                // empty content group, as does a character uid that does not resolve.
                if (string.IsNullOrEmpty(this.Character))
                {
                    Log.Error("Outfit {0} has no character", this.Uid);
                }
                else
                {
                    CharacterItem characterItem = Service.Get<GameData>().GetItem<CharacterItem>(this.Character);
                    if (characterItem != null)
                    {
                        return characterItem.ContentGroup;
                    }
                }

                return string.Empty;
            }
        }

        public override bool HasUnlockRequirements
        {
            get
            {
                // Each later check can only turn a true base result into false; a false base
                // result is returned as is.
                if (!base.HasUnlockRequirements)
                {
                    return false;
                }

                // The entity condition applies only when a requirement is named, and fails when
                // Location has no unlocked entity for it.
                if (!string.IsNullOrEmpty(this.EntityUnlockRequirement) &&
                    Service.Get<Location>().GetFirstUnlockedEntity(this.EntityUnlockRequirement) == null)
                {
                    return false;
                }

                TaskItem taskItem;
                // When CraftMoment does not resolve to a TaskItem this check is skipped, so only a
                // task that is found but still locked blocks the result.
                if (Service.Get<GameData>().TryGetItem<TaskItem>(this.CraftMoment, out taskItem) && !taskItem.IsUnlocked)
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsDefaultOutfit
        {
            get
            {
                GameData gameData = Service.Get<GameData>();
                CharacterItem characterItem;
                // False when GameData is not registered or the character cannot be found;
                // otherwise true only if the character names this outfit's Uid as its default.
                if (gameData != null && gameData.TryGetItem<CharacterItem>(this.Character, out characterItem) && characterItem != null)
                {
                    return characterItem.DefaultOutfit == this.Uid;
                }

                return false;
            }
        }

        public override bool IsDefaultFacade
        {
            get
            {
                return this.IsDefaultOutfit;
            }
        }

        public enum OutfitStatus
        {
            Locked = 0,
            MaxUnlocked = 2
        }

        //// Contains details on a single 'instance' of a facade/outfit
        public new class Instance : FacadeItem.Instance
        {
            public Instance(OutfitItem item, int contentGroupUnlockLevel)
                : base(item, contentGroupUnlockLevel)
            {
            }

            public OutfitItem OutfitItem
            {
                get { return this.Item as OutfitItem; }
            }

            protected override void SendFacadeAvailableBICall()
            {
                Game.BILogging.BI bi = Service.Get<Game.BILogging.BI>();
                if (bi != null)
                {
                    bi.SendOutfitAvailableAction(this.OutfitItem.Uid, this.OutfitItem.GetEventOrContentGroup, this.OutfitItem.ContentGroupUnlockLevel.ToString());
                }
            }

            protected override void SetupFacadeCraftedListener()
            {
                // The listener id is kept in a field so the callback can unregister itself.
                this.facadeCraftedListenerId = Service.Get<Game.Player.PlayerData>().RegisterScalarUpdate(
                    this.OutfitItem.Uid,
                    (newValue, oldValue, updateUid, bindId) =>
                    {
                        int outfitStar = Convert.ToInt32(newValue);

                        // The threshold of 2 is the same value as OutfitStatus.MaxUnlocked. Once
                        // it is reached, the event fires and the listener is removed, so later
                        // updates for this uid do not fire it again.
                        if (outfitStar >= 2)
                        {
                            Service.Get<GameEvents>().FireEvent(GameEventType.OUTFIT_CRAFTED, this.OutfitItem.Uid);
                            Service.Get<Game.Player.PlayerData>().UnregisterScalarUpdate(this.facadeCraftedListenerId);
                        }
                    });

                // Runs right after registration and records this outfit's scaled cost as resource
                // drops the player needs.
                Service.Get<Game.Player.PlayerData>().AddNeededResourceDrops(this.ScaledCost, this.OutfitItem.Uid);
            }
        }
    }
#pragma warning restore SA1649 // File name should match first type name
}
