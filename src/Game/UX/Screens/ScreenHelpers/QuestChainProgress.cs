/*
 * Drives a quest chain progress widget whose UI elements are found either on a parent screen or
 * inside one element of an item container. The constructor runs Init, which shows the container
 * and loads the chain from game data. It then lays out and animates the chain nodes, sets two
 * sliders and loads the chain reward icon. BeginQuestCompleteFlow stores a callback and tweens the
 * completed slider forward. When that tween ends, OnProgressBarTweenComplete either animates the
 * next node and calls the callback, or, for the last quest of a chain on a screen, plays the
 * chain-complete effects, shrinks the reward icon and slides it to a target before calling it.
 */
using System;
using Princess.Game.Events;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX.Elements.Container;
using Princess.Game.UX.Views;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
namespace Princess.Game.UX.Screens.ScreenHelpers
{
	/// <summary>
	/// Only one lookup source is set per instance: screen when built with a screen, otherwise
	/// itemContainer plus elementId. Each lookup branches on screen being null.
	/// </summary>
	public class QuestChainProgress<TParentScreen> where TParentScreen : ScreenBase
	{		
		const string QUEST_CHAIN_CONTAINER = "quest_chain_container";
		const string QUEST_COMPLETED_SLIDER = "quest_chain_progress_complete";
		const string QUEST_PROGRESS_SLIDER = "quest_chain_progress";
		const string CHAIN_COMPLETE_REWARD_ICON = "quest_chain_icon_reward";
		/// <summary>
		/// Element names are built as prefix + name. Node names also get a numeric suffix.
		/// </summary>
		const string QUEST_NODE_NAME_TEMPLATE = "quest_chain_node"; //add int to the end
		const string QUEST_CHAIN_ICON_COMPLETE = "quest_chain_icon_complete";
		/// <summary>
		/// This name and the reward target and particle names below are looked up without the
		/// prefix.
		/// </summary>
		const string CHAIN_COMPLETE_ANIMATOR_CONTAINER = "ui_quest_complete_container";
		const string CHAIN_COMPLETE_REWARD_TARGET = "quest_chain_reward_target";
		const string BONUS_PARTICLE = "bonus_particle";
		/// <summary>
		/// The highest node suffix handled by the hide loop. Nodes are numbered from 1, since node
		/// 0 is part of the asset.
		/// </summary>
		const int MAX_NODES = 4;
		readonly string prefix;
		readonly TParentScreen screen;
		readonly ItemContainer itemContainer;
		readonly string elementId;		

		readonly QuestItem quest;
		QuestChainItem chain;

		Slider questCompletedSlider;
		Slider questProgressSlider;

		Image chainRewardImage;
		AwesomeTweenVector3 chainRewardImageTweener;

		readonly Action<Image, string, bool> loadIconAction; //(image, icon_path, resize to native size)

		AudioManager audioManager;

		/// <summary>
		/// Set by BeginQuestCompleteFlow and invoked at the end of whichever completion path runs.
		/// </summary>
		Action chainCompleteFlowCallback;
		
		/// <summary>
		/// With this constructor, itemContainer and elementId stay null, so every lookup goes
		/// through the screen.
		/// </summary>
		public QuestChainProgress( string prefix, TParentScreen screen, QuestItem quest, Action<Image, string, bool> loadIconAction )
		{
			this.prefix = prefix;
			this.screen = screen;
			this.quest = quest;
			this.loadIconAction = loadIconAction;
			Init();
		}

		/// <summary>
		/// Here screen stays null, so lookups use the container element and the final-chain effects
		/// in OnProgressBarTweenComplete are skipped.
		/// </summary>
		public QuestChainProgress( string prefix, ItemContainer itemContainer, string elementId, QuestItem quest, Action<Image, string, bool> loadIconAction )
		{
			this.prefix = prefix;
			this.itemContainer = itemContainer;
			this.elementId = elementId;
			this.quest = quest;
			this.loadIconAction = loadIconAction;
			Init();
		}
		
		void Init()
		{
			GameObject chainContainer;
			bool found;
			if (screen != null)
			{
				found = screen.TryGetElement(prefix + QUEST_CHAIN_CONTAINER, out chainContainer);
			} else
			{
				found = itemContainer.TryGetSubElement(elementId, prefix + QUEST_CHAIN_CONTAINER, out chainContainer);
			}
			if (found)
			{
				chainContainer.SetActive(true);
			} else
			{
				Log.Warning("QuestChainProgress quest_chain_container is missing! Screen prefix: {0}", prefix);
			}
			
			// If the chain is missing, setup stops before the sliders, reward image and audio
			// manager are set. BeginQuestCompleteFlow then calls its callback at once.
			chain = Service.Get<GameData>().GetItem<QuestChainItem>(quest.QuestChain);
			if (chain == null)
			{
				Log.Warning("QuestChainGrid could not load QuestChainItem {0}", quest.QuestChain);
				return;
			}
			
			// A missing slider returns early from SetupProgressBars, but the reward image is still
			// set up afterwards.
			SetupProgressBars();		
			SetChainRewardImage();
			audioManager = Service.Get<AudioManager>();
		}

		void SetupProgressBars()
		{
			//Setup the progress sliders and quest numbers
			if (screen != null)
			{
				if (!screen.TryGetElement<Slider>(prefix + QUEST_COMPLETED_SLIDER, out questCompletedSlider))
				{
					Log.Warning("QuestChainProgress {0} is missing!", prefix + QUEST_COMPLETED_SLIDER);
					return;
				}
				if (!screen.TryGetElement<Slider>(prefix + QUEST_PROGRESS_SLIDER, out questProgressSlider))
				{
					Log.Warning("QuestChainProgress {0} is missing!", prefix + QUEST_PROGRESS_SLIDER);
					return;
				}
			} else
			{
				if (!itemContainer.TryGetSubElement<Slider>(elementId, prefix + QUEST_COMPLETED_SLIDER, out questCompletedSlider))
				{
					Log.Warning("QuestChainProgress {0} is missing!", prefix + QUEST_COMPLETED_SLIDER);
					return;
				}
				if (!itemContainer.TryGetSubElement<Slider>(elementId, prefix + QUEST_PROGRESS_SLIDER, out questProgressSlider))
				{
					Log.Warning("QuestChainProgress {0} is missing!", prefix + QUEST_PROGRESS_SLIDER);
					return;
				}
			}
			
			
			
			// Fraction of slider length per quest, for example 4 quests gives 0.25.
			float nodeStep = 1.0f / chain.NumberOfQuestsInChain;
			//progress bars
			int currentQuestIndex = chain.GetIndexOfQuest(quest.Uid);
			// Starts at 1 and is shared by both loops, so the hide loop resumes at the first
			// unused suffix.
			int parsedNodes = 1;
			//build nodes that are 2..N, the node at 0 is always the first node so it's already in the asset
			for (; parsedNodes < chain.NumberOfQuestsInChain; parsedNodes++)
			{
				GameObject node;
				if (screen != null)
				{
					if (!screen.TryGetElement(prefix + QUEST_NODE_NAME_TEMPLATE + parsedNodes, out node))
					{
						Log.Warning("QuestChainProgress can't find node: {0}", prefix + QUEST_NODE_NAME_TEMPLATE + parsedNodes);
						continue;
					}
				} else if (!itemContainer.TryGetSubElement(elementId, prefix + QUEST_NODE_NAME_TEMPLATE + parsedNodes, out node))
				{
					Log.Warning("QuestChainProgress can't find node: {0}", prefix + QUEST_NODE_NAME_TEMPLATE + parsedNodes);
					continue;
				}
				
				//node already exists, just locate it
				float localPosX = parsedNodes * nodeStep * questCompletedSlider.gameObject.GetComponent<RectTransform>().rect.width;
				node.transform.localPosition = new Vector3(localPosX, node.transform.localPosition.y, node.transform.localPosition.z);
				node.gameObject.SetActive(true);
				
				Animator nodeAnimator = node.GetComponent<Animator>();
				UpdateNodeAnimator(parsedNodes, currentQuestIndex, nodeAnimator);
			}
			
			//disable all unparsed nodes
			for (; parsedNodes <= MAX_NODES; parsedNodes++)
			{
				GameObject node;
				if (screen != null)
				{
					if (!screen.TryGetElement(prefix + QUEST_NODE_NAME_TEMPLATE + parsedNodes, out node))
					{
						Log.Warning("QuestChainProgress can't find node: {0}", prefix + QUEST_NODE_NAME_TEMPLATE + parsedNodes);
						continue;
					}
				} else if (!itemContainer.TryGetSubElement(elementId, prefix + QUEST_NODE_NAME_TEMPLATE + parsedNodes, out node))
				{
					Log.Warning("QuestChainProgress can't find node: {0}", prefix + QUEST_NODE_NAME_TEMPLATE + parsedNodes);
					continue;
				}
				node.gameObject.SetActive(false);
			}
			
			//set the progress to completed next just so the tween has the correct complete/start values
			questCompletedSlider.value = currentQuestIndex * nodeStep;
			questProgressSlider.value = (currentQuestIndex + 1) * nodeStep;
		}
		
		/// <summary>
		/// Node i shows complete when questIndex &gt;= i, active when questIndex == i - 1, and
		/// inactive otherwise. With questIndex 1, node 1 is complete, node 2 active and node 3
		/// inactive. Nothing plays if GameEvents is unavailable.
		/// </summary>
		void UpdateNodeAnimator(int i, int questIndex, Animator nodeAnimator)
		{
			GameEvents events = Service.Get<GameEvents>();
			if (events != null)
			{
				events.RunNextFrame(() => {
					// The node may be destroyed between frames, in which case Unity's null check
					// is true.
					if (nodeAnimator == null)
					{
						return;
					}
					int indexSafeVersion = i;
					// Re-queues itself every frame until the animator is ready to accept Play.
					if (!nodeAnimator.isInitialized)
					{
						UpdateNodeAnimator(indexSafeVersion, questIndex, nodeAnimator);
						return;
					}
					if (questIndex > indexSafeVersion - 1)
					{
						nodeAnimator.Play("completeState");
					} else if (questIndex == indexSafeVersion - 1)
					{
						nodeAnimator.Play("activeState");
					} else
					{
						nodeAnimator.Play("inactiveState");
					}	
				});
			}
		}

		void SetChainRewardImage()
		{
			//Setup the reward image
			bool success;
			if (screen != null)
			{
				success = screen.TryGetElement<Image>(prefix + CHAIN_COMPLETE_REWARD_ICON, out chainRewardImage);
			} else
			{
				success = itemContainer.TryGetSubElement<Image>(elementId, prefix + CHAIN_COMPLETE_REWARD_ICON, out chainRewardImage);
			}
			
			if (!success)
			{
				Log.Warning("QuestChainProgress cannot find {0}", prefix + CHAIN_COMPLETE_REWARD_ICON);
				return;
			}
			
			// Only the first chain reward determines the icon. ParseReward splits it into item id,
			// quantity and operation.
			string itemData = chain.Rewards[0];
			string itemId;
			int quantity;
			GameData.ScalarOperation op;
			GameData.ParseReward(itemData, out quantity, out itemId, out op);
			
			BaseItem baseItem;
			Service.Get<GameData>().TryGetItem(itemId, out baseItem);
			// If the item is not found or is not a GameItem, the image is left unchanged.
			if (baseItem == null)
			{
				return;
			}
			
			GameItem gi = baseItem as GameItem;
			if (gi == null)
			{
				return;
			}
			
			if (string.IsNullOrEmpty(gi.Icon))
			{
				Log.Error("Icon missing for game item {0}", itemId);
				chainRewardImage.gameObject.SetActive(false);
			} else
			{
				if (loadIconAction != null)
				{
					// Icon paths are relative to UI/Textures/Icons. True asks for native-size
					// scaling, as described on loadIconAction.
					loadIconAction(chainRewardImage, "UI/Textures/Icons/" + gi.Icon, true);
				}
			}
		}

		public void BeginQuestCompleteFlow(Action completeCallback)
		{
			// Stored first, so the tween-complete handlers can reach it later.
			chainCompleteFlowCallback = completeCallback;
			if (chain == null)
			{
				completeCallback();
				return;
			}
			float nodeStep = 1.0f / chain.NumberOfQuestsInChain;
			int currentQuestIndex = chain.GetIndexOfQuest(quest.Uid);
			// A linear one-second tween from the current value to (index + 1) steps, for example
			// from 0.25 to 0.5 for index 1 of 4.
			AwesomeTweenFloat.Create(questCompletedSlider.gameObject, (currentQuestIndex + 1) * nodeStep, 1f, AwesomeTweenFloat.Method.Linear, () => questCompletedSlider.value,
				(float val) => questCompletedSlider.value = val,
				OnProgressBarTweenComplete);
		}

		void OnProgressBarTweenComplete()
		{
			//animate non-final nodes
			if (!quest.LastInQuestChain || screen == null)
			{
				GameObject node;
				// The completed bar now ends at node index + 1, so that is the node that plays its
				// completion animation.
				int currentNodeIndex = chain.GetIndexOfQuest(quest.Uid) + 1;
				// A quest outside the chain gives an index below 0, so no node is animated and the
				// callback runs directly.
				if (currentNodeIndex < 1)
				{
					//unsafe operation
					Log.Warning("QuestChainComplete Error: Quest {0} is not part of chain {1} Skipping animation", quest.Uid, chain.Uid);
					chainCompleteFlowCallback();
					return;
				}
				
				if (screen != null)
				{
					screen.TryGetElement(prefix + QUEST_NODE_NAME_TEMPLATE + (currentNodeIndex), out node);
				} else
				{
					itemContainer.TryGetSubElement(elementId, prefix + QUEST_NODE_NAME_TEMPLATE + (currentNodeIndex), out node);
				}
				
				if (node != null)
				{
					Animator nodeAnimator = node.GetComponent<Animator>();
					nodeAnimator.Play("nodeCompleteShow");
					
					if (audioManager != null)
					{
						audioManager.PlaySound("UI/QuestChainComplete", string.Empty);
					}
				}
				
				chainCompleteFlowCallback();
				return;
			}
			
			//animate final node, which holds a different animation and extra particles
			GameObject depot = null;
			// Each effect below is optional; a missing element just skips that effect.
			if (screen.TryGetElement(CHAIN_COMPLETE_ANIMATOR_CONTAINER, out depot))
			{
				Animator chainCompleteAnimator = depot.GetComponent<Animator>();
				chainCompleteAnimator.Play("quest_chain_complete");
			}
			
			//quest complete icon
			GameObject finalNode;
			if (screen.TryGetElement(prefix + QUEST_CHAIN_ICON_COMPLETE, out finalNode))
			{
				finalNode.SetActive(true);
			}
			
			//particles
			GameObject bonusParticles;
			if (screen.TryGetElement(BONUS_PARTICLE, out bonusParticles))
			{
				if (audioManager != null)
				{
					audioManager.PlaySound("UI/QuestCompleteBonus", string.Empty);
				}
				bonusParticles.SetActive(true);
			}
			
			//shrink reward icon
			if (chainRewardImageTweener != null)
			{
				chainRewardImageTweener.Clear();
			}
			chainRewardImageTweener = AwesomeTweenVector3.Create(chainRewardImage.gameObject, Vector3.one, 0.2f, AwesomeTweenVector3.Method.EaseIn, () => chainRewardImage.transform.localScale,
				(Vector3 val) => chainRewardImage.transform.localScale = val,
				OnScaleBackTweenComplete);
		}

		/// <summary>
		/// Waits 0.2 seconds, then slides the icon to the reward target's world position over 0.6
		/// seconds. If the target is missing, the callback is invoked directly instead.
		/// </summary>
		void OnScaleBackTweenComplete()
		{
			//slide to claim position
			GameEvents events = Service.Get<GameEvents>();
			if (events != null)
			{
				events.StartTimedEvent(0.2f, () => {
					// A closed or absent screen returns here, and chainCompleteFlowCallback is not
					// invoked on this path.
					if (screen == null || screen.IsClosed)
					{
						return;
					}
					GameObject rewardTarget;
					if (screen.TryGetElement(CHAIN_COMPLETE_REWARD_TARGET, out rewardTarget))
					{
						// This slide invokes chainCompleteFlowCallback on the final-chain
						// path, so the callback runs after the icon reaches the reward target.
						chainRewardImageTweener = AwesomeTweenVector3.Create(chainRewardImage.gameObject, rewardTarget.transform.position, 0.6f, AwesomeTweenVector3.Method.EaseOut, () => chainRewardImage.transform.position,
							(Vector3 val) => chainRewardImage.transform.position = val,
							chainCompleteFlowCallback);
					} else
					{
						chainCompleteFlowCallback();
					}
				});
			}
		}
	}
}
