/*
 * Keeps the player's named integer scalars, applies a floor of zero and optional caps when they
 * change, and notifies per-scalar handlers, a global event and string-formatted bindings. A second
 * map holds the value each scalar had before its first unconfirmed local change. Save writes those
 * values instead of the local ones, and a server-authoritative set drops the entry. Resource-drop
 * tracking uses the bindings: a needed resource registers a binding that shrinks or ends the need
 * as the scalar grows. Reward filtering rolls for needed resources and lowers a persisted
 * per-resource rate after each miss. Load and ApplyDefaultScalarValues both end by revalidating xp
 * against the level table.
 */
using UnityEngine;
using Princess.Utils;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Utils.Diagnostics;
using Boomlagoon.JSON;
using System;
using System.Collections.Generic;
using System.Collections;

namespace Princess.Game.Player
{
    /// <summary>
    /// Both enumerators walk the live local scalars, not the server-known values written by Save.
    /// </summary>
    public class PlayerData : 
        IDisposable,
        IEnumerable<KeyValuePair<string, int>>,
        IPersistable
    {
        public delegate void OnScalarChangedHandler(string scalar, int oldValue, int newValue);
        /// <summary>
        /// Raised by SetScalar for a scalar whose value really changed at the current location,
        /// right after that scalar's own handler in scalarEvents.
        /// </summary>
        public event OnScalarChangedHandler OnScalarChanged;

        /// <summary>
        /// Values of the "player_notification_state" scalar.
        /// </summary>
        public enum NotificationPermissionState
        {
            NONE = 0, RETURNING_PLAYER = 1, NOT_SHOWN = 2, ACCEPTED = 3, DECLINED = 4
        }

        
        /// <summary>
        /// Per-scalar event hubs; a handler is created on first request and stays in the dictionary
        /// from then on.
        /// </summary>
        public class ScalarEvents 
        {
            public class ScalarEventHandler
            {
                public delegate void ScalarChangedHandler(string scalar, int oldValue, int newValue);
                public event ScalarChangedHandler Changed;

                public void Fire(string scalar, int oldValue, int newValue)
                {
                    if (Changed != null)
                    {
                        Changed(scalar, oldValue, newValue);
                    }
                }
            }

            private Dictionary<string, ScalarEventHandler> handlers = new Dictionary<string, ScalarEventHandler>();

            public ScalarEvents()
            {

            }

            /// <summary>
            /// With add false, a scalar that has no handler returns null instead of creating one,
            /// so Fire never adds entries.
            /// </summary>
            public ScalarEventHandler Handler(string scalar, bool add = true)
            {
                ScalarEventHandler handler = null;
                handlers.TryGetValue(scalar, out handler);
                if (handler == null && add)
                {
                    handler = new ScalarEventHandler();
                    handlers.Add(scalar, handler);
                }

                return handler;
            }

            public void Fire(string scalar, int oldValue, int newValue)
            {
                ScalarEventHandler handler = Handler(scalar, false);
                if (handler != null)
                    handler.Fire(scalar, oldValue, newValue);
            }
        }
        
        private ScalarEvents scalarEvents = new ScalarEvents();
               
        #region Save Data
        /// <summary>
        /// Current local values; a missing key reads as 0 through GetScalar.
        /// </summary>
        private Dictionary<string, int> scalars;
        /// <summary>
        /// Optional upper bounds per scalar, applied only inside SetScalar.
        /// </summary>
        private Dictionary<string, int> scalarCaps;
        /// <summary>
        /// For a scalar changed locally but not yet confirmed, the value it had before that change;
        /// Save persists these, and server-authoritative ModifyScalar calls build on them.
        /// </summary>
        private Dictionary<string, int> lastKnownServerScalarValues;
        /// <summary>
        /// JSON key under which the streak-breaker rates of entry are saved, next to the scalars
        /// block.
        /// </summary>
        private const string PERSIST_KEY_STREAKBREAKING = "resourceAdjustedRateOfEntry";
        public PlayerData()
        {
            scalars =  new Dictionary<string, int> ();
            scalarCaps = new Dictionary<string, int>();
            lastKnownServerScalarValues = new Dictionary<string, int>();
            uidToBindIDs = new Dictionary<string, List<int>>();
            bindIDsToScalarUpdates = new Dictionary<int, Action<string, string, string, int>>();
            bindIDCounter = 0;
            activeResourceDrops = new Dictionary<string, ResourceDrop>();
            streakBreakerAdjustedRatesOfEntry = new Dictionary<string, int>();
        }

        void IPersistable.Load(JSONObject json)
        {
            // A missing scalars block leaves current values untouched and skips xp validation.
            var o = (JSONObject)json [this.PersistenceName];
            if (o != null)
            {
                // Cleared first so keys absent from the blob don't survive from an earlier state.
                scalars.Clear();
                foreach (var kvp in o)
                {
                    scalars[kvp.Key] = (int)kvp.Value;
                }
                // Loaded xp may belong to an outdated level range; validateXp rescales or clamps
                // it, and this write bypasses SetScalar, so no events fire.
                int validatedXp;
                if (validateXp(out validatedXp))
                {
                    scalars["xp"] = validatedXp;
                }
            }
            // Rates are restored whether or not the scalars block was present.
            var adjustedRatesOfEntry = (JSONObject)json [PERSIST_KEY_STREAKBREAKING];
            if (adjustedRatesOfEntry != null)
            {
                streakBreakerAdjustedRatesOfEntry.Clear();
                foreach (var keyValuePair in adjustedRatesOfEntry)
                {
                    streakBreakerAdjustedRatesOfEntry[keyValuePair.Key] = (int)keyValuePair.Value;
                }
            }
        }

        void IPersistable.Save(JSONObject json)
        {
            var o = new JSONObject();
            foreach (var kvp in scalars)
            {
                // An unconfirmed local change is saved as its last server-known value; e.g. gold
                // set locally from 10 to 15 is written as 10 until a server-authoritative set
                // clears the entry.
                if (lastKnownServerScalarValues.ContainsKey(kvp.Key))
                {
                    o [kvp.Key] = lastKnownServerScalarValues [kvp.Key];
                }
                else
                {
                    o [kvp.Key] = kvp.Value;
                }
            }
            json [this.PersistenceName] = o;
            var adjustedRatesOfEntry = new JSONObject();
            foreach (var keyValuePair in streakBreakerAdjustedRatesOfEntry)
            {
                adjustedRatesOfEntry[keyValuePair.Key] = keyValuePair.Value;
            }
            json [PERSIST_KEY_STREAKBREAKING] = adjustedRatesOfEntry;
         }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return scalars.GetEnumerator();
        }

        public string PersistenceName { get { return "scalars"; } }
        public string CurrentLocation { get; set;}
        #endregion

        void IPersistable.Init()
        {

        }
		public void Dispose()
		{
            Service.Clear<PlayerData>();
		}

        #region Scalar functions
       
        /// <summary>
        /// Location only decides whether change callbacks and bindings run; the value is always
        /// stored under uid, and GetScalar ignores location.
        /// </summary>
        public void SetScalar(string uid, int newValue, string location = null, bool withServerAuthority = false, bool noCallbacks = false)
        {
            bool isLocationSelf = string.IsNullOrEmpty(location) || location == CurrentLocation;
            // Negative values become 0 before the cap is applied; e.g. with cap 50, newValue 80
            // stores 50 and newValue -5 stores 0.
            newValue = Math.Max(newValue, 0);
            // Read before the write so the server shadow and the callbacks compare against the
            // prior stored value.
            var oldValue = GetScalar(uid, location);
            int scalarCap;
            if (TryGetScalarCap(uid, out scalarCap))
            {
                newValue = Mathf.Min(newValue, scalarCap);
                scalars[uid] = newValue;
            }
            else
            {
                scalars[uid] = newValue;
            }
            // The shadow keeps only the value before the first unconfirmed change: gold 10 set to
            // 15 records 10, a later set to 20 keeps 10, and a set back to 10 removes the entry.
            if (withServerAuthority)
            {
                // Upon receiving data from the server, we must always clear the "last known" value.
                lastKnownServerScalarValues.Remove(uid);
            }
            else if (!lastKnownServerScalarValues.ContainsKey(uid))
            {
                // Compares the capped value, so a change the cap absorbs records no entry.
                if (oldValue != newValue) //don't overwrite, this can lead to "local" reads of this number to return incorrect results
                {
                    lastKnownServerScalarValues.Add(uid, oldValue);
                }
            }
            else
            {
                // If the last known value is the same as the adjusted value, we don't need to store it anymore.
                if (lastKnownServerScalarValues[uid] == newValue)
                {
                    lastKnownServerScalarValues.Remove(uid);
                }
            }
            if (!noCallbacks)
            {
                // Change callbacks need a real change at the current location, while the quest
                // check below runs for any non-zero value, even unchanged or elsewhere.
                if (newValue != oldValue && isLocationSelf)
                {
                    scalarEvents.Fire(uid, oldValue, newValue);
                    if (OnScalarChanged != null)
                    {
                        OnScalarChanged(uid, oldValue, newValue);                        
                    }
                }				
                if (newValue != 0)
                {
                    UpdateQuestScalar(uid);
                }
                if (isLocationSelf)
                {
                    // Bindings are called even when the value is unchanged, as long as the
                    // location is the current one.
                    UpdateRegisteredScalar(uid, oldValue, newValue);
                }
            }
        }

        public void SetScalarCap(string uid, int capVal)
        {
            scalarCaps[uid] = capVal;
        }

        /// <summary>
        /// On a miss capVal is 0 and false is returned, so callers must check the result rather
        /// than treat 0 as a cap.
        /// </summary>
        public bool TryGetScalarCap(string uid, out int capVal)
        {
            capVal = 0;
            if (!scalarCaps.TryGetValue(uid, out capVal))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only when uid names a QuestItem in GameData is that quest told that a scalar may have
        /// started it.
        /// </summary>
        private void UpdateQuestScalar(string uid)
        {
            QuestItem quest = null;
            if (!Service.Get<GameData>().TryGetItem<QuestItem>(uid, out quest) || quest == null)
            {
                return;
            }
            quest.ScalarTriggeredStart();
        }

        public void ModifyScalar(IEnumerable<string> strList, int amount, string location = null, bool withServerAuthority = false)
        {
            foreach (var e in strList)
            {
                if(!IsUnlimited(e)){
                    ModifyScalar(e,amount, location, withServerAuthority);
                }
            }

        }

        public int ModifyScalar(string str, int amount, string location = null, bool withServerAuthority = false)
        {
            int newValue;
            // Amount zero returns early with the value stored under str itself, without parsing a
            // prefix.
            if(amount == 0){
                return GetScalar(str);
            }
            // A "count*uid" form multiplies amount by count: "3*gold" with amount -2 changes gold
            // by -6. A non-numeric count throws from Convert.ToInt32, and more than one '*' throws
            // ArgumentException.
            var substrings = str.Split('*');
            string uid;
            if (substrings.Length > 2)
            {
                throw new ArgumentException("Too many substrings", "str");
            }
            else if (substrings.Length == 2)
            {
                amount *= Convert.ToInt32(substrings[0]);
                uid = substrings[1];
            }
            else
            {
                uid = str;
            }

            // An empty uid, e.g. from "5*", changes nothing and returns 0.
            if (string.IsNullOrEmpty(uid)) return 0;
            // Server-authoritative changes start from the last server-known value, so any
            // unconfirmed local change is replaced: with local 15, known 10 and +5, the result is
            // 15 and the shadow entry is cleared.
            var currentVal = withServerAuthority ? GetLastKnownServerScalar(uid, location) : GetScalar(uid, location);
            newValue = currentVal + amount;
            SetScalar(uid, newValue, location, withServerAuthority);
            // The returned sum is taken before SetScalar floors and caps it, so it can differ from
            // the stored value.
            return newValue;
        }

        /// <summary>
        /// Subscribers to the returned handler get calls for this scalar only, under the same
        /// conditions as OnScalarChanged.
        /// </summary>
        public ScalarEvents.ScalarEventHandler ScalarEventHandler(string name)
        {
            return scalarEvents.Handler(name, true);
        }

        public int GetScalar(string uid, string location = null)
        {
            if (string.IsNullOrEmpty(uid)) return 0;
            int val = 0;
            scalars.TryGetValue(uid, out val);
            return val;
        }

        /// <summary>
        /// Falls back to the local value when no unconfirmed change is recorded for uid.
        /// </summary>
        public int GetLastKnownServerScalar(string uid, string location = null)
        {
            if (string.IsNullOrEmpty(uid)) return 0;
            int val = 0;
            if (!lastKnownServerScalarValues.TryGetValue(uid, out val))
            {
                scalars.TryGetValue(uid, out val);
            }
            return val;
        }
        #endregion

        #region Scalar functions
        /// <summary>
        /// determines if the player has the scalar requirements to perform an action
        /// e.g. "100*CASH" is player.Has("100*CASH")
        /// </summary>
        /// <returns><c>true</c> if the player meets every requirement in the list; otherwise, <c>false</c>.</returns>
        /// <param name="strList">Requirement entries.</param>
        public bool Has(IEnumerable<string> strList)
        {
            foreach (string str in strList)
            {
                if (!Has(str))
                    return false;
            }
            return true;
        }

        public bool Has(string str)
        {
            if (string.IsNullOrEmpty(str)) return true;
            int amount;
            string uid;
            GameData.ScalarOperation operation;
            GameData.ParseReward(str, out amount, out uid, out operation);

            if (IsUnlimited(uid)) return true;

			if (operation == GameData.ScalarOperation.Assign)
				return GetScalar(uid) == amount;
			else
				return GetScalar(uid) >= amount;
		}

        private bool IsUnlimited(string costEntry)
        {
            if (String.IsNullOrEmpty (costEntry))
                return false;
            var uid = GetUid(costEntry);

            BaseItem item;
            if (uid != null && Service.Get<GameData>().TryGetItem(uid, out item))
            {
                return item.HasTag("@UNLIMITED");
            }
            return false;

        }

        /// <summary>
        /// "100*CASH" gives "CASH", "CASH" gives "CASH", and a string with two or more '*' gives
        /// null.
        /// </summary>
        private string GetUid(string costEntry){
            var substrings = costEntry.Split('*');
            if (substrings.Length == 2)
            {
                return substrings[1];
            }
            if (substrings.Length == 1)
            {
                return substrings[0];
            }
            return null;
        }

        /// <summary>
        /// Applies the predicate to the current local value; a missing scalar is tested as 0.
        /// </summary>
        private bool HasComparison(string uid, Func<int,bool> comparison)
        {
            int currentAmount = GetScalar (uid);
            return comparison (currentAmount);
        }

        /// <summary>
        /// Every entry is checked before anything is deducted, so one failing entry leaves all
        /// scalars untouched; the deduction passes -1, which the count prefix scales, e.g.
        /// "100*CASH" removes 100.
        /// </summary>
        public bool PayCostIfPossible(IEnumerable<string> cost)
        {
            foreach (var str in cost)
            {
                if (!Has(str))
                {
                    return false;
                }
            }

            ModifyScalar(cost,-1);
            return true;
        }

        /// <summary>
        /// Same check-then-deduct for a single entry; a failed check changes nothing.
        /// </summary>
        public bool PayCostIfPossible(string cost)
        {
            if (!Has(cost))
            {
                return false;
            }

            ModifyScalar(cost, -1);
            return true;
        }
        #endregion

		#region Server update
		/// <summary>
		/// Writes defaults straight into the dictionary, bypassing floor, caps, the server shadow
		/// and every callback; scalars without a default keep their values, and nothing happens
		/// when GameData is not registered.
		/// </summary>
		public void ApplyDefaultScalarValues ()
		{
			var gameData = Service.Get<GameData> ();

			if (gameData != null)
			{
                foreach (var item in gameData.GetItemsByType<PlayerScalarItem> ())
				{
					if (item.HasDefaultValue ())
					{
						scalars [item.Uid] = item.defaultAmount;
					}
				}
                int validatedXp;
                if (validateXp(out validatedXp))
                {
                    scalars["xp"] = validatedXp;
                }
            }
		}
        #endregion

        #region ScalarUpdateRegistration
        //When attempting to use scalar update registration, please 
        //use the ScalarBinding class.  It will handle the unregistering for you.
        private Dictionary<string, List<int>> uidToBindIDs;
        /// <summary>
        /// Callback per binding ID; removing an ID here is what unbinds it, while the ID lists in
        /// uidToBindIDs are pruned lazily.
        /// </summary>
        private Dictionary<int, Action<string, string, string, int>> bindIDsToScalarUpdates;
        private int bindIDCounter;
        //RegisterScalarUpdate will take in a function of the form
        //function(new value, old value, uid, bind id).  
        //It will format the arguments and call the function upon updating a scalar.
        //The values are passed as formatted strings.
        //We return an ID for the binding.  We should use this to unbind when we disconnect.
        public int RegisterScalarUpdate(string uid, Action<string, string, string, int> setter)
        {
            // IDs count up from 1 with each registration in this instance.
            bindIDCounter++;
            if (!uidToBindIDs.ContainsKey(uid))
            {
                uidToBindIDs[uid] = new List<int>();
            }
            uidToBindIDs[uid].Add(bindIDCounter);
            bindIDsToScalarUpdates[bindIDCounter] = setter;
            return bindIDCounter;
        }

        //The bool return indicates success.
        public bool UnregisterScalarUpdate(int bindID)
        {
            // Returns false for an unknown or already removed ID; the uid list still holds the ID
            // until the next update of that scalar.
            var success = false;
            if (bindIDsToScalarUpdates.ContainsKey(bindID))
            {
                bindIDsToScalarUpdates.Remove(bindID);
                success = true;
            }
            return success;
        }

        private void UpdateRegisteredScalar(string uid, int oldValue, int newValue)
        {
            if (!uidToBindIDs.ContainsKey(uid))
            {
                return;
            }
            // Walks backwards so RemoveAt of a stale ID doesn't shift entries not yet visited;
            // callbacks therefore run in reverse registration order, and a callback may unregister
            // itself mid-loop.
            for (int i = uidToBindIDs[uid].Count - 1; i >= 0; --i)
            {
                if (!bindIDsToScalarUpdates.ContainsKey(uidToBindIDs[uid][i]))
                {
                    uidToBindIDs[uid].RemoveAt(i);
                }
                else
                {
                    // Arguments are new value, old value, uid and bind ID, with both values as
                    // decimal strings.
                    bindIDsToScalarUpdates[uidToBindIDs[uid][i]](newValue.ToString(), oldValue.ToString(), uid, uidToBindIDs[uid][i]);
                }
            }
        }

        #endregion

        #region ResourceDrop
        /// <summary>
        /// A pending need for one resource: Amount is the total still wanted, and Requestors counts
        /// requests per requestor.
        /// </summary>
        private class ResourceDrop
        {
            public int Amount;
            public Dictionary<string, int> Requestors = new Dictionary<string, int>();
            public void AddRequestor(string name)
            {
                int count = 0;
                if (Requestors.TryGetValue(name, out count))
                {
                    Requestors[name]++;
                }
                else
                {
                    Requestors.Add(name, 1);
                }
            }

            /// <summary>
            /// Decrements the requestor's count and drops the entry at zero; unknown names are
            /// ignored.
            /// </summary>
            public void RemoveRequestor(string name)
            {
                int count = 0;
                if (Requestors.TryGetValue(name, out count))
                {
                    count--;
                    if (count <= 0)
                    {
                        Requestors.Remove(name);
                    }
                    else
                    {
                        Requestors[name] = count;
                    }
                }
            }
        }

        private Dictionary<string, ResourceDrop> activeResourceDrops;
        private Dictionary<string, int> streakBreakerAdjustedRatesOfEntry;
        private bool HasActiveResourceDrops { get { return activeResourceDrops.Count > 0; } }
        private IEnumerable<KeyValuePair<string, ResourceDrop>> ActiveResourceDrops { get { return activeResourceDrops; } }
        //This function takes in a collection of needed resources.
        //We will track these in activeResourceDrops.  Each time the scalar gets increased, 
        //we will determine
        //if a need has been met.  If so, we will remove it from the drops so the
        //generation gets turned off.
        
        //Keep in mind that a resource might be requested multiple times from different
        //requestors.  That's why activeResourceDrops is a dictionary of uid -> drop.
        private float resourceDropMinChance = -1.0f;
        /// <summary>
        /// All four drop constants start at -1 and are loaded together by GetDropConstants on the
        /// first roll, which tests resourceDropMinChance for that value.
        /// </summary>
        private float resourceDropMaxChance = -1.0f;
        private float resourceDropSlope = -1.0f;
        private float normalizedStreakBreaker = -1.0f;
        /// <summary>
        /// Each entry is parsed as a reward string; a resource already tracked just gains amount
        /// and a requestor, otherwise a drop is created only if the player holds less than amount.
        /// </summary>
        public void AddNeededResourceDrops(IEnumerable<string> newDrops, string requestorUid)
        {
            foreach (string drop in newDrops)
            {
                int amount;
                string uid;
                GameData.ScalarOperation operation;
                GameData.ParseReward(drop, out amount, out uid, out operation);
                ResourceDrop dropObject = null;
                if (activeResourceDrops.TryGetValue(uid, out dropObject))
                {
                    dropObject.Amount += amount;
                    dropObject.AddRequestor(requestorUid);
                }
                else
                {
                    int currentScalarAmount = GetScalar(uid);
                    // Example: needing 10 wood while holding 4 gives diff 6, so a drop with Amount
                    // 10 (the full request, not 6) is created; holding 12 creates nothing.
                    int diff = amount - currentScalarAmount;
                    if (diff > 0)
                    {
                        dropObject = new ResourceDrop();
                        dropObject.Amount += amount;
                        dropObject.AddRequestor(requestorUid);
                        activeResourceDrops.Add(uid, dropObject);
                        // One binding per tracked resource; later requests for the same uid reuse
                        // it, and the requestor captured here is the one whose count each partial
                        // increase removes.
                        RegisterScalarUpdate(uid, delegate(string newValue, string oldValue, 
                                        string updateUid, int bindId)
                        {
                            RemoveNeededResourceDrop(newValue, oldValue, updateUid, bindId, requestorUid);
                        });
                    }
                }
            }
        }

        private void RemoveNeededResourceDrop(string newValue, string oldValue, string uid, int bindId, string requestorUid)
        {
            // Values arrive as strings from UpdateRegisteredScalar and are parsed back to
            // integers.
            int newScalarInt = Convert.ToInt32(newValue);
            int oldScalarInt = Convert.ToInt32(oldValue);
            if (oldScalarInt > newScalarInt) //Don't check if a scalar is being taken away.
            {
                return;
            }
            // An increase of at least Amount ends the drop and its binding, while a smaller one
            // lowers Amount. Example: Amount 10, +3 leaves 7, then +7 removes it.
            int delta = newScalarInt - oldScalarInt;
            ResourceDrop dropObject = null;
            if (activeResourceDrops.TryGetValue(uid, out dropObject))
            {
                if (delta >= dropObject.Amount)
                {
                    activeResourceDrops.Remove(uid);
                    UnregisterScalarUpdate(bindId);
                }
                else
                {
                    dropObject.RemoveRequestor(requestorUid);
                    dropObject.Amount -= delta;
                }
            }
        }

        public void FilterRewardList(IEnumerable<string> rewards, out List<string> filteredRewards, 
            int actionTime, bool weightedReward = false)
        {
            filteredRewards = new List<string>();
            foreach (string reward in rewards)
            {
                // Weighted rewards bypass the roll, but like every kept reward they still have
                // their amount trimmed to the outstanding drop.
                if (weightedReward || CanRewardResource(reward, actionTime))
                {
                    //Important.
                    //The actionTime must be the same value that the Building class uses.
                    string possiblyModifiedReward = ModifyRewardAmount(reward);
                    filteredRewards.Add(possiblyModifiedReward);
                }
            }
        }

        private string ModifyRewardAmount(string resource)
        {
            int amount; string uid; GameData.ScalarOperation operation;
            GameData.ParseReward(resource, out amount, out uid, out operation);
            ResourceDrop resourceDrop;
            if (activeResourceDrops.TryGetValue(uid, out resourceDrop))
            {
                // Trims a reward above the outstanding need down to that need: "8*wood" with
                // Amount 5 becomes "5*wood"; rewards at or below it, or for untracked uids, are
                // returned unchanged.
                var remainingNeeded = amount - resourceDrop.Amount;
                if (remainingNeeded > 0)
                {
                    return (amount - remainingNeeded).ToString() + "*" + uid;
                }
            }
            return resource;
        }

        public bool IsActiveResourceDrop(string uid)
        {
            return activeResourceDrops.ContainsKey(uid);
        }

        /// <summary>
        /// Keeps non-resources and active drops, but the output holds bare uids without the
        /// amounts.
        /// </summary>
        public List<string> FilterOutInActiveResources(IEnumerable<string> rewards)
        {
            var outList = new List<string>();
            foreach(string reward in rewards)
            {
                int amount;
                string uid;
                GameData.ScalarOperation operation;
                GameData.ParseReward(reward, out amount, out uid, out operation);
                if (!IsResource(uid) || IsActiveResourceDrop(uid))
                {
                    outList.Add(uid);
                }
            }
            return outList;
        }

        /// <summary>
        /// True only when GameData is registered and uid names a ResourceItem.
        /// </summary>
        private bool IsResource(string uid)
        {
            ResourceItem resourceItem;
            var gameData = Service.Get<GameData>();

            if (gameData == null)
            {
                return false;
            }

            gameData.TryGetItem<ResourceItem>(uid, out resourceItem);
            if (resourceItem != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads four ConstantItem values from GameData; called only while the -1 value is still in
        /// place.
        /// </summary>
        private void GetDropConstants()
        {
            resourceDropMinChance = Service.Get<GameData>().GetItem<ConstantItem>("NORMALIZED_DROP_MIN_CHANCE").FloatValue;
            resourceDropMaxChance = Service.Get<GameData>().GetItem<ConstantItem>("NORMALIZED_DROP_MAX_CHANCE").FloatValue;
            resourceDropSlope = Service.Get<GameData>().GetItem<ConstantItem>("NORMALIZED_DROP_SLOPE").FloatValue;
            normalizedStreakBreaker = Service.Get<GameData>().GetItem<ConstantItem>("NORMALIZED_STREAK_BREAKER").FloatValue;
        }

        /// <summary>
        /// A saved adjusted rate takes precedence over the item's base rate; an unknown uid logs an
        /// error and falls back to 100.
        /// </summary>
        private int GetStreakBreakingRateOfEntry(string uid)
        {
            if (streakBreakerAdjustedRatesOfEntry.ContainsKey(uid))
            {
                return streakBreakerAdjustedRatesOfEntry[uid];
            }

            ResourceItem item;
            if (Service.Get<GameData>().TryGetItem<ResourceItem>(uid, out item))
            {
                return item.BaseRateOfEntry;
            }
            else
            {
                Log.Error("Resource [{0}] not found in ResourceItem table.", uid);
                return 100;
            }
        }

        /// <summary>
        /// The roll is uniform over 0 to 100, so dropChance acts as a percentage; a uid without a
        /// ResourceItem never drops.
        /// </summary>
        private bool RandomRollResourceDrop(string uid, int resourceDropActionTime)
        {
            if (resourceDropMinChance == -1.0f)
            {
                GetDropConstants();
            }
            ResourceItem resource;
            Service.Get<GameData>().TryGetItem<ResourceItem>(uid, out resource);

            if (resource != null)
            {
                float dropChance = Formulas.NormalizedDropChance(resourceDropActionTime, GetStreakBreakingRateOfEntry(uid),
                                resourceDropMinChance, resourceDropMaxChance, resourceDropSlope);

                float randomRoll = UnityEngine.Random.Range(0.0f, 100.0f);
                if (randomRoll < dropChance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Active drops are rolled for, inactive resources are refused, and anything that isn't a
        /// ResourceItem passes.
        /// </summary>
        private bool CanRewardResource(string rewardString, int resourceDropActionTime)
        {
            int amount;
            string uid;
            GameData.ScalarOperation operation;
            GameData.ParseReward(rewardString, out amount, out uid, out operation);

            //If the resource is an active drop, we'll roll for it.
            //The streak breaker is cleared after a successful roll and lowered after a failed one.
            if (IsActiveResourceDrop(uid))
            {
                bool returnValue = RandomRollResourceDrop(uid, resourceDropActionTime);
                if (returnValue)
                {
                    // A hit removes the adjusted rate, so the next lookup uses the base rate
                    // again.
                    streakBreakerAdjustedRatesOfEntry.Remove(uid);
                }
                else
                {
                    //After we fail we lower the rate of entry by the scaled action time.

                    int currentRate = GetStreakBreakingRateOfEntry(uid);
                    // The roll above has already loaded normalizedStreakBreaker. Example: rate 40,
                    // action time 30 and breaker 0.5 give 40 - 15 = 25, which is stored and
                    // persisted on the next save.
                    var estimatedNewRate = currentRate - (int)(resourceDropActionTime * normalizedStreakBreaker);
                    streakBreakerAdjustedRatesOfEntry[uid] = estimatedNewRate;
                }
                return returnValue;
            }
            else
            {
                //If it is a resource then we won't give it to the user.  If it's not a resource we return true.
                ResourceItem resource;
                Service.Get<GameData>().TryGetItem<ResourceItem>(uid, out resource);

                if (resource != null)
                {
                    return false;
                }
                return true;
            }
        }
        #endregion

        #region TutorialComplete
        public bool TutorialComplete()
        {
            return GetScalar("tutorial_complete") == 0;
        }

        public static bool IsTutorialComplete
        {
            get
            {
                // False when no PlayerData is registered with Service.
                PlayerData playerData = Service.Get<PlayerData>();
                if(playerData != null)
                {
                    return playerData.TutorialComplete();
                }
                return false;
            }
        }
        #endregion

        public Dictionary<string, List<int>> GetUidToBindIDs()
        {
            // Copies the dictionary only; the List<int> values are shared with this instance.
            return new Dictionary<string, List<int>>(uidToBindIDs);
        }

        public Dictionary<int, Action<string, string,string,int>> GetBindIDsToScalarUpdates()
        {
            // Snapshot of current bindings; later registrations don't appear in it.
            return new Dictionary<int, Action<string, string, string, int>>(bindIDsToScalarUpdates);
        }

        // IEnumerable
        public IEnumerator<KeyValuePair<string, int>> GetEnumerator()
        {
            return scalars.GetEnumerator();
        }
        
        
        /// <summary>
        /// Returns false, with adjustedXp equal to the current xp, when LevelUpData is missing,
        /// level is outside 1..MaxLevel, or xp is not positive. When xp lies outside the stored
        /// level_min_xp..level_max_xp range, it is capped at MaxXp and checked against the level
        /// LevelUpData computes. When only the table's range differs from the stored one, xp is
        /// rescaled into the new range. On success the stored range is refreshed.
        /// </summary>
        public bool validateXp(out int adjustedXp)
        {
            adjustedXp = GetScalar("xp");

            var levelPlateau = Service.Get<LevelUpData>();
            if (levelPlateau == null)
            {
                return false;
            }
            int level = GetScalar("level");
            if (level < 1 || level > levelPlateau.MaxLevel || adjustedXp <= 0)
            {
                return false;
            }
            int levelMinXp = levelPlateau.LevelToMinExperience(level);
            int levelMaxXp = levelPlateau.LevelToMaxExperience(level);
            int oldLevelMinXp = GetScalar("level_min_xp");
            int oldLevelMaxXp = GetScalar("level_max_xp");
            // With no stored range both bounds read 0, so any positive xp takes this branch.
            if (adjustedXp > oldLevelMaxXp || adjustedXp < oldLevelMinXp)
            {
                adjustedXp = Mathf.Min(adjustedXp, levelPlateau.MaxXp);
                int calcCurrentLevel;
                int calcMinXp;
                int calcMaxXp;
                levelPlateau.CurrentLevelXp(out calcCurrentLevel, out calcMinXp, out calcMaxXp);
                // A matching computed level keeps the capped xp.
                if (calcCurrentLevel == level)
                {
                    UpdateRatioScalars(level);
                    return true;
                }
                else if (calcCurrentLevel > level)
                {
                    adjustedXp = levelMaxXp; // go to max xp for current level
                }
                else
                {
                    adjustedXp = levelMinXp; // go to min xp for current level
                }
            }
            else if ((oldLevelMaxXp != levelMaxXp) || (oldLevelMinXp != levelMinXp))
            {
                //We are using the new level range, scale our xp by the delta of each level
                var levelDelta = levelMaxXp - levelMinXp;
                // Example: if GetRatioFloat gives 0.5 for the old range, a new range of 300..500
                // yields 300 + round(0.5 * 200) = 400; the clamp keeps the result inside the new
                // range.
                var percentage = Formulas.GetRatioFloat(adjustedXp, oldLevelMinXp, oldLevelMaxXp);
                percentage = Mathf.Clamp(percentage, 0.0f, 1.0f);
                adjustedXp = levelMinXp + (int)Mathf.Round(percentage * levelDelta);
            }

            // Rejects a zero result, e.g. when the level's minimum is 0 and xp was moved to it.
            if (adjustedXp <= 0)
            {
                return false;
            }

            UpdateRatioScalars(level);
            return true;
        }


        /// <summary>
        /// Stores the level's table range with server authority and no callbacks, clearing any
        /// shadow entries and firing nothing; validateXp compares against these values on the next
        /// load.
        /// </summary>
        public bool UpdateRatioScalars(int level)
        {
            var levelPlateau = Service.Get<LevelUpData>();
            if (levelPlateau == null)
            {
                return false;
            }
            SetScalar("level_min_xp", levelPlateau.LevelToMinExperience(level), null, true, true);
            SetScalar("level_max_xp", levelPlateau.LevelToMaxExperience(level), null, true, true);
            return true;
        }
    }
}
