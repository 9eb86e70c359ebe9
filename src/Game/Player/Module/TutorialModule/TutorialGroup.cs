/*
 * Tutorial group loaded from JSON: an ordered list of segments run one at a time, plus end
 * conditions. Start moves straight to the next group when the end conditions already hold;
 * otherwise it registers a listener on each condition that calls the module's GotoNextGroup once
 * all of them hold together, then starts the segment at activeSegmentIndex. GotoNextSegment
 * advances or restarts that index, and End logs BI, unregisters the listeners and ends the running
 * segment.
 */
using Boomlagoon.JSON;
using Princess.Game.BILogging;
using Princess.Utils;
using Princess.Utils.GUI;
using Princess.Utils.Json;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Princess.Game.Player.Module.TutorialModule
{
	public class TutorialGroup : IDebugGUI, IJsonSerializable
	{
		string IDebugGUI.DisplayName { get { return "Tutorial Group"; } }

		void IDebugGUI.DrawGUI()
		{
			// Shows the index against the count, e.g. "2/5"; once every segment is done it reads
			// "5/5" and the uid shown is empty.
			DebugGUI.Field("Segment", string.Format("{0}/{1}", activeSegmentIndex, tutorialSegments.Count));
			DebugGUI.Field("Segment Uid", string.Format("{0}", ActiveSegment != null ? ActiveSegment.Uid : string.Empty));

            GUILayout.Label("End Conditions:");
            foreach (var endCondition in endConditions)
			{
				endCondition.DrawGUI();
			}
        }

        private string uid;
		private List<TutorialSegment> tutorialSegments = new List<TutorialSegment>();
		private List<TutorialCondition> endConditions = new List<TutorialCondition>();

		private int activeSegmentIndex;
        /// <summary>
        /// Segment to jump to on Start, read from JSON; a value out of range falls back to segment
        /// 0.
        /// </summary>
        private int segmentSkipIndex;

		public List<string> Rewards { get; private set; }

        // number of the BI logging tutorial group (this is NOT the same as the actual tutorial group number, so don't use this for anything except for tutorial group progress BI)
        private string BiLocationString
		{
            // Example: biIndex 3 and uid "intro" give "03_intro"; indexes of three or more digits
            // are written in full.
            get { return string.Format("{0:D2}_{1}", biIndex, uid); }
		}
		private int biIndex;

		public string Uid { get { return uid; } }

		// End Conditions

		// All end conditions must be satisfied for a group to end

		public bool EndConditionsSatisfied
		{
			get
			{
                for (int i = 0; i < endConditions.Count; ++i)
                {
                    if (!endConditions[i].IsSatisfied())
                    {
                        return false;
                    }
                }
                return true;
            }
		}

		// Segments

		public TutorialSegment ActiveSegment { get { return activeSegmentIndex < tutorialSegments.Count ? tutorialSegments[activeSegmentIndex] : null; } }

		/// <summary>
		/// Null when there is no GamePlayer service or the player has no TutorialModule.
		/// </summary>
		private TutorialModule TutorialModule
		{
			get
			{
				GamePlayer player = Service.Get<GamePlayer>();
				if(player != null)
				{
					TutorialModule tutorialModule = player.GetModule<TutorialModule>();
					if(tutorialModule != null)
					{
						return tutorialModule;
					}
				}
				return null;
			}
		}

		public TutorialGroup(int index)
		{
			biIndex = index;
		}

		public void Start(bool skipSegmentStartDelay = false, bool skipToSegment = true)
		{
			if(EndConditionsSatisfied)
			{
				// no need to do anything
				TutorialModule.GotoNextGroup();
				return;
			}

			// Listeners go in before the segment starts, so a condition met while it runs moves
			// the tutorial on; End removes them.
			SetupEndConditionListeners();

			string tutorialName = Service.Get<GamePlayer>().GetModule<TutorialModule>().ContentGroup;
			// The timer is keyed on the module's ContentGroup, and End stops the same key.
			Service.Get<BI>().StartTimer(tutorialName);

			// Jump before segment index
            if (skipToSegment)
            {
                // Example with 5 segments: segmentSkipIndex 2 starts at segment 2, and 7 starts at
                // 0. With skipToSegment false, the current index is kept.
                if (segmentSkipIndex >= tutorialSegments.Count)
                {
                    activeSegmentIndex = 0;
                }
                else
                {
                    activeSegmentIndex = segmentSkipIndex;
                }
            }

            if (ActiveSegment != null)
            {
                ActiveSegment.StartWithDelay(skipSegmentStartDelay);
            }
		}

		private void SetupEndConditionListeners()
		{
			for(int i = 0; i < endConditions.Count; ++i)
			{
				// Each listener checks every condition, not only its own, before asking for the
				// next group.
				endConditions[i].SetupListener(() => { if(EndConditionsSatisfied) { TutorialModule.GotoNextGroup(); } });
			}
		}
		private void RemoveEndConditionListeners()
		{
			for(int i = 0; i < endConditions.Count; ++i)
			{
				endConditions[i].RemoveListener();
			}
		}

		/// <summary>
		/// Returns true when the group has no more segments to run: there is no active segment, or
		/// the last one just succeeded. Example with 3 segments at index 2: success sets the index
		/// to 3 and returns true without starting anything; failure resets it to 0, restarts
		/// segment 0 and returns false.
		/// </summary>
		public bool GotoNextSegment(bool segmentSuccessfullyCompleted)
		{
			if(ActiveSegment == null)
			{
				return true;
			}

			ActiveSegment.End();

			if(segmentSuccessfullyCompleted)
			{
				activeSegmentIndex++;
				if(activeSegmentIndex >= tutorialSegments.Count)
				{
					// reached the end
					return true;
				}
			}
			else
			{
				activeSegmentIndex = 0;
			}
			ActiveSegment.StartWithDelay(false);

			return false;
		}

		/// <summary>
		/// Scans all segments in list order, not only the active one, and returns the first
		/// non-empty SpeedUpEntity, or an empty string when none has one.
		/// </summary>
		public string GetSpeedupEntity()
		{
            for (int i = 0; i < tutorialSegments.Count; ++i)
            {
                if(!string.IsNullOrEmpty(tutorialSegments[i].SpeedUpEntity))
                {
                    return tutorialSegments[i].SpeedUpEntity;
                }
            }
            return string.Empty;
        }

        // NOTE: this is a very custom solution to livelock on the tutorial custom tasks if the player backgrounds the game during the tutorial
        public void RestartOnAppPause()
        {
            if(tutorialSegments.Count > 0)
            {
                // Only a group whose last segment is a UITutorialSegment for "CharacterTaskScreen"
                // is restarted; any other group is left as it is.
                UITutorialSegment tutorialScreenSegment = tutorialSegments[tutorialSegments.Count - 1] as UITutorialSegment;

                if(tutorialScreenSegment != null && tutorialScreenSegment.Screen == "CharacterTaskScreen")
                {
                    // close all screens and send all messages again
                    if(ActiveSegment != null)
                    {
                        ActiveSegment.End();
                    }
					// Restarts from segment 0; the list is non-empty here, so ActiveSegment is not
					// null.
					activeSegmentIndex = 0;
                    ActiveSegment.StartWithDelay(false);
                }
            }
        }

		public void End()
		{
            string tutorialName = Service.Get<GamePlayer>().GetModule<TutorialModule>().ContentGroup;
            Service.Get<BI>().EndTimer(tutorialName, "FTUE", BiLocationString, true);
            Service.Get<BI>().SendTutorialGroupCompleteAction(BiLocationString, TutorialModule != null ? TutorialModule.ContentGroup : string.Empty);
 			// Rewards is null when the JSON had no "rewards" key, and then nothing is sent.
 			if(Rewards != null)
			{
                Service.Get<BI>().SendInAppCurrencyActionMultiple(Rewards, "tutorial_group_reward", 1, uid, uid, "consumable", false);
			}

			// Listeners are removed so later events cannot call GotoNextGroup for a group that has
			// ended.
			RemoveEndConditionListeners();

            if(ActiveSegment != null)
            {
                ActiveSegment.End();
            }
		}

		// Serialization
		public virtual JSONObject ToJson()
		{
			// Writes no end conditions and no active index; segments that do not implement
			// IJsonSerializable are left out, and rewards are written only when the list is
			// non-empty.
			JSONObject result = new JSONObject();
			result["uid"] = uid;

			JSONArray questSegmentsJson = new JSONArray();
			foreach(TutorialSegment questSegment in tutorialSegments)
			{
				IJsonSerializable serializableQuestSegment = questSegment as IJsonSerializable;
				if(serializableQuestSegment != null)
				{
					questSegmentsJson.Add(serializableQuestSegment.ToJson());
				}
			}
			result["tutorialSegments"] = questSegmentsJson;

            if(Rewards != null && Rewards.Count > 0)
            {
                JSONArray rewardsJson = new JSONArray();

                foreach(string rewards in Rewards)
                {
                    rewardsJson.Add(rewards);
                }
                result["rewards"] = rewardsJson;
            }

			result["segmentSkipIndex"] = segmentSkipIndex;

			return result;
		}

		/// <summary>
		/// Reads what ToJson writes ("uid", "tutorialSegments" built by their "type" through the
		/// tutorial module's segment factories, "rewards", "segmentSkipIndex") and the group's
		/// "endConditions" (see TutorialCondition.CreateFromJson). Unknown segments and conditions
		/// are left out.
		/// </summary>
		public virtual void FromJson(JSONObject json)
		{
			uid = (string)json["uid"];

			// The lists are cleared so a second FromJson replaces the group's content instead of
			// adding to it.
			tutorialSegments.Clear();
			TutorialModule module = TutorialModule;
			JSONArray segmentsJson = (JSONArray)json["tutorialSegments"];
			for (int i = 0; segmentsJson != null && i < segmentsJson.Length; ++i)
			{
				JSONObject segmentJson = (JSONObject)segmentsJson[i];
				System.Func<TutorialSegment> create;
				// Without a TutorialModule, every segment takes this branch and is logged and
				// dropped.
				if (module == null || !module.creators.TryGetValue(segmentJson.GetEnum<TutorialType>("type"), out create))
				{
					Princess.Utils.Diagnostics.Log.Error("unknown tutorial segment in group {0}: {1}", uid, segmentJson.ToString());
					continue;
				}
				TutorialSegment segment = create();
				segment.FromJson(segmentJson);
				tutorialSegments.Add(segment);
			}

			endConditions.Clear();
			JSONArray conditionsJson = (JSONArray)json["endConditions"];
			for (int i = 0; conditionsJson != null && i < conditionsJson.Length; ++i)
			{
				TutorialCondition condition = TutorialCondition.CreateFromJson((JSONObject)conditionsJson[i]);
				if (condition != null)
				{
					endConditions.Add(condition);
				}
			}

			Rewards = null;
			if (json.ContainsKey("rewards"))
			{
				Rewards = new List<string>();
				JsonUtils.JsonToStringList((JSONArray)json["rewards"], Rewards);
			}

			segmentSkipIndex = json.ContainsKey("segmentSkipIndex") ? (int)json["segmentSkipIndex"] : 0;
		}

	}
}
