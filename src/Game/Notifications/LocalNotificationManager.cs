/*
 * Schedules the device's local notifications from the current game state and rebuilds the whole
 * schedule on every refresh. Construction waits for the game-data-ready event. That event loads
 * the limits and quiet hours, runs a first refresh and starts a timed event that refreshes again;
 * a localization change also triggers a refresh. RefreshNotifications cancels everything already
 * scheduled and gathers candidates from the Build* methods, each of which turns a
 * LocalNotificationItem template into a NotificationQueueItem with a delay in seconds. It then
 * trims, spaces and throttles those candidates, moves any that fall in quiet hours, and passes
 * them to LocalNotificationPlugin with running badge counts. Dispose unhooks both event handlers
 * and stops the timed event.
 */
using System;
using System.Collections.Generic;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.World;
using Princess.Plugin.LocalNotification;
using Princess.Utils;
using UnityEngine;

namespace Princess.Game.Notifications
{
    /// <summary>
    /// Nothing is kept between refreshes: each refresh rebuilds the schedule from templates and
    /// live entities, so queue items are created, adjusted in place and discarded within a single
    /// call.
    /// </summary>
    public class LocalNotificationManager : IDisposable
    {
        /// <summary>
        /// Holds the text of one scheduled message and its final delay; these records are collected
        /// only while TestNotificationRefresh runs.
        /// </summary>
        public struct TestMessageOut
        {
            public string message;
            public int seconds;
        }

        /// <summary>
        /// Mutable candidate message whose seconds field the refresh steps rewrite in place; the
        /// same object can sit in both the working list and the throttle queue, so a change made
        /// through one is seen through the other.
        /// </summary>
        private class NotificationQueueItem
        {
            public string title;
            public string message;
            public int seconds;
            public int priority;
            public string biNotificationType;
            public LocalNotificationType type;

            /// <summary>
            /// Copies a template and sets its delay to the given seconds plus the template's
            /// OffsetTime, so 600 with an offset of 60 gives 660. Each replacement key is replaced
            /// wherever it occurs in the title and message, in dictionary order. A null title or
            /// message stays null, and a null dictionary leaves the text as it is.
            /// </summary>
            public static NotificationQueueItem BuildFromTemplate(LocalNotificationItem template, Dictionary<string, string> textReplacements, int seconds)
            {
                var newItem = new NotificationQueueItem();
                newItem.title = template.Title;
                newItem.message = template.Message;
                newItem.seconds = seconds + template.OffsetTime;
                newItem.priority = template.Priority;
                newItem.biNotificationType = template.Type.ToString();
                newItem.type = template.Type;
                if (textReplacements != null)
                {
                    foreach (KeyValuePair<string, string> pair in textReplacements)
                    {
                        if (newItem.title != null)
                        {
                            newItem.title = newItem.title.Replace(pair.Key, pair.Value);
                        }
                        if (newItem.message != null)
                        {
                            newItem.message = newItem.message.Replace(pair.Key, pair.Value);
                        }
                    }
                }
                return newItem;
            }
        }
        /// <summary>
        /// Interval passed to StartTimedEvent when the periodic refresh is started.
        /// </summary>
        const int UPDATE_RATE = 15;

        /// <summary>
        /// Keys returned by AddEventHandler, needed later to remove the same handlers in the ready
        /// handler and in Dispose.
        /// </summary>
        int gameDataReadyHandlerRemovalKey;
        int localizationDataChangedRemovalKey;
        /// <summary>
        /// Null until game data is ready, and Dispose stops it only when it is set.
        /// </summary>
        TimedEvent refreshTimedEvent;

        /// <summary>
        /// Non-null only during TestNotificationRefresh; while it is set, RefreshNotifications
        /// appends every message it schedules.
        /// </summary>
        List<TestMessageOut> testMessagesOut;

        /// <summary>
        /// These settings are filled from game-data constants in the ready handler and read by
        /// RefreshNotifications; times are in seconds, and the two quiet-time values are hours of
        /// the day.
        /// </summary>
        int maximumMessagesToShow;
        int minimumTimeAfterExit;
        int minimumSeparationTime;
        int throttleWindowCount;
        int throttleWindowTime;
        int momentGroupingTime;
        /// <summary>
        /// Reward type keys that never lead to a resource-collect notification.
        /// </summary>
        List<string> rewardTypesToIgnore;
        int quietTimeStart;
        int quietTimeEnd;
        /// <summary>
        /// When set, this value replaces DateTime.Now in the quiet-time check.
        /// </summary>
        DateTime? dateTimeNowForUnitTesting;

        public LocalNotificationManager()
        {
            // Clears anything already scheduled before the first refresh rebuilds the schedule.
            LocalNotificationPlugin.CancelAllNotifications();

            // The handler reads gameDataReadyHandlerRemovalKey when it runs, which is after
            // AddEventHandler has stored it. It then removes itself, so a later ready event cannot
            // start a second timed event.
            gameDataReadyHandlerRemovalKey = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOADING_GAME_DATA_READY, (object[] args) =>
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOADING_GAME_DATA_READY, gameDataReadyHandlerRemovalKey);

                PlayerData player = Service.Get<PlayerData>();
                // Registration and badge clearing happen only when the notification-state scalar
                // is 3 or 1, the same two values that RefreshNotifications requires.
                if (player.GetScalar("player_notification_state") == 3 || player.GetScalar("player_notification_state") == 1)
                {
                    RegisterForNotifications();
                    LocalNotificationPlugin.ClearIconBadges();
                }

                GameData gameData = Service.Get<GameData>();
                maximumMessagesToShow = gameData.GetItem<ConstantItem>("LOCAL_NOTIFICATION_TOTAL_MESSAGE_LIMIT").IntValue;
                minimumTimeAfterExit = gameData.GetItem<ConstantItem>("LOCAL_NOTIFICATION_FIRST_MESSAGE_MINIMUM_TIME").IntValue;
                minimumSeparationTime = gameData.GetItem<ConstantItem>("LOCAL_NOTIFICATION_MINIMUM_MESSAGE_SEPARATION_TIME").IntValue;
                throttleWindowCount = gameData.GetItem<ConstantItem>("LOCAL_NOTIFICATION_THROTTLE_WINDOW_COUNT").IntValue;
                throttleWindowTime = gameData.GetItem<ConstantItem>("LOCAL_NOTIFICATION_THROTTLE_WINDOW_TIME").IntValue;
                momentGroupingTime = gameData.GetItem<ConstantItem>("LOCAL_NOTIFICATION_MOMENT_GROUPING_TIME").IntValue;
                // A null separator array splits on whitespace and empty entries are dropped, so
                // "coins  gems" gives two keys.
                rewardTypesToIgnore = new List<string>(gameData.GetItem<ConstantItem>("LOCAL_NOTIFICATION_RESOURCE_COLLECT_IGNORE").Value.Split((string[])null, StringSplitOptions.RemoveEmptyEntries));
                quietTimeStart = gameData.GetItem<ConstantItem>("LOCAL_NOTIFICATION_QUIET_TIME_START").IntValue;
                quietTimeEnd = gameData.GetItem<ConstantItem>("LOCAL_NOTIFICATION_QUIET_TIME_END").IntValue;

                // Quiet hours must stay within 0–23 because they become the hour of a DateTime.
                // The first message also waits at least 20 seconds after this floor.
                quietTimeStart = Mathf.Clamp(quietTimeStart, 0, 23);
                quietTimeEnd = Mathf.Clamp(quietTimeEnd, 0, 23);
                minimumTimeAfterExit = Math.Max(minimumTimeAfterExit, 20);

                // Runs one refresh at once, then keeps the timed event handle so that Dispose can
                // stop it.
                RefreshNotifications();
                refreshTimedEvent = Service.Get<GameEvents>().StartTimedEvent(UPDATE_RATE, true, RefreshNotifications);
            });

            // Rebuilds the schedule so that already scheduled titles and messages pick up the new
            // localized text.
            localizationDataChangedRemovalKey = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOCALIZATION_DATA_CHANGED, (object[] args) => {
                RefreshNotifications();
            });
        }

        /// <summary>
        /// Unhooks both handlers by their stored keys and stops the timed event only if the ready
        /// handler has started it.
        /// </summary>
        public void Dispose()
        {
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOADING_GAME_DATA_READY, gameDataReadyHandlerRemovalKey);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOCALIZATION_DATA_CHANGED, localizationDataChangedRemovalKey);

            if (refreshTimedEvent != null)
            {
                Service.Get<GameEvents>().StopTimedEvent(refreshTimedEvent);
            }
        }

        /// <summary>
        /// Delegates to the plugin; the ready handler calls this when the notification state allows
        /// it.
        /// </summary>
        public void RegisterForNotifications()
        {
            LocalNotificationPlugin.RegisterForNotifications();
        }

        /// <summary>
        /// Nothing from the previous run survives, because everything is cancelled before new items
        /// are built. The plugin report call runs first, even when the player is missing or
        /// notifications are off.
        /// </summary>
        public void RefreshNotifications()
        {
            LocalNotificationPlugin.SendBIForReceivedNotifications();

            PlayerData player = Service.Get<PlayerData>();
            if (player == null)
            {
                return;
            }
            // Only notification-state values 3 and 1 allow scheduling; with any other value the
            // existing schedule is left as it is.
            if (player.GetScalar("player_notification_state") != 3 &&
                player.GetScalar("player_notification_state") != 1)
            {
                return;
            }

            LocalNotificationPlugin.CancelAllNotifications();
            List<NotificationQueueItem> notificationQueue = new List<NotificationQueueItem>();
            notificationQueue.AddRange(BuildMomentCompleteNotifications());
            notificationQueue.AddRange(BuildConstructionCompleteNotifications());
            notificationQueue.AddRange(BuildChunkUnlockCompleteNotifications());
            notificationQueue.AddRange(BuildResourceCollectReadyNotifications());
            notificationQueue.AddRange(BuildExitGameNotifications());
            notificationQueue.AddRange(BuildNewDailyQuestNotifications());
            // With no candidates the method stops here, which also keeps the notificationQueue[0]
            // access below away from an empty list.
            if (notificationQueue.Count == 0)
            {
                return;
            }

            // Over the limit, items are ranked by higher priority first and then by earlier time,
            // and only the first maximumMessagesToShow are kept. Example: with a limit of 2 and
            // items (priority 1, 50s), (priority 3, 900s), (priority 1, 10s), the 900s and 10s
            // items are kept.
            if (notificationQueue.Count > maximumMessagesToShow)
            {
                notificationQueue.Sort(delegate(NotificationQueueItem item1, NotificationQueueItem item2)
                {
                    if (item1.priority != item2.priority)
                    {
                        return -item1.priority.CompareTo(item2.priority);
                    }
                    return item1.seconds.CompareTo(item2.seconds);
                });
                notificationQueue = notificationQueue.GetRange(0, maximumMessagesToShow);
            }
            // The rest of the pipeline needs ascending time order, whichever way the list was
            // sorted above.
            notificationQueue.Sort(delegate(NotificationQueueItem item1, NotificationQueueItem item2)
                                       {
                                          return item1.seconds.CompareTo(item2.seconds);
                                       });
            NotificationQueueItem firstItem = notificationQueue[0];
            // Only the earliest message is pushed out to minimumTimeAfterExit; later messages get
            // their floor from the separation rule.
            firstItem.seconds = Math.Max(firstItem.seconds, minimumTimeAfterExit);

            // throttleQueue holds the items whose times fall within throttleWindowTime before the
            // current item, the current one included. When more than throttleWindowCount are in
            // that window, the item moves to the oldest one's time plus the window. Example: count
            // 2, window 3600, items at 100, 200 and 300: at 300 the window holds three items, so
            // that item moves to 3700.
            Queue<NotificationQueueItem> throttleQueue = new Queue<NotificationQueueItem>();
            int lastMessageTime = int.MinValue;
            for (int i = 0; i < notificationQueue.Count; i++)
            {
                NotificationQueueItem item = notificationQueue[i];
                throttleQueue.Enqueue(item);
                // The current item was just enqueued and is never older than itself, so with a
                // positive window this loop stops before the queue empties.
                while (throttleQueue.Peek().seconds <= item.seconds - throttleWindowTime)
                {
                    throttleQueue.Dequeue();
                }
                if (throttleQueue.Count > throttleWindowCount)
                {
                    item.seconds = throttleQueue.Peek().seconds + throttleWindowTime;
                }
                // Keeps each message at least minimumSeparationTime after the previous one's final
                // time; int.MinValue means the first item has no predecessor. With a non-negative
                // separation, times only move later from here on, so final times stay in list
                // order.
                item.seconds = Math.Max(item.seconds, lastMessageTime + minimumSeparationTime);
                // The quiet-time shift comes after separation, and lastMessageTime takes the
                // shifted value, so the next item is spaced from where this one actually lands.
                ResolveTimeForQuietTime(item);
                lastMessageTime = item.seconds;
            }

            // Badge numbers are cumulative: each message carries the count of badge-eligible
            // messages up to and including itself. Example: MomentComplete, ExitGame and
            // ConstructionComplete in that order get badges 1, 1 and 2.
            int currentBadgeCount = 0;
            for (int i = 0; i < notificationQueue.Count; i++)
            {
                NotificationQueueItem item = notificationQueue[i];
                if (CheckTypeForBadge(item.type))
                {
                    currentBadgeCount++;
                }
                LocalNotificationPlugin.ScheduleLocalNotification(item.seconds, currentBadgeCount, item.title, item.message, item.biNotificationType);
                if (testMessagesOut != null)
                {
                    // Records the final text and delay for TestNotificationRefresh; the real
                    // scheduling above still takes place.
                    testMessagesOut.Add(new TestMessageOut() { message = item.message, seconds = item.seconds });
                }
            }
        }

        /// <summary>
        /// True for the five listed types; other types, including ExitGame and NewDailyQuest, do
        /// not raise the badge count.
        /// </summary>
        private bool CheckTypeForBadge(LocalNotificationType type)
        {
            if (type == LocalNotificationType.MomentComplete ||
                type == LocalNotificationType.GroupedMomentsComplete ||
                type == LocalNotificationType.ConstructionComplete ||
                type == LocalNotificationType.ChunkUnlockComplete ||
                type == LocalNotificationType.ResourceCollectReady)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the clock and the quiet hours used by ResolveTimeForQuietTime; the hours are
        /// stored exactly as given.
        /// </summary>
        public void SetUnitTestingQuietTimeParams(DateTime now, int quietStart, int quietEnd)
        {
            dateTimeNowForUnitTesting = now;
            quietTimeStart = quietStart;
            quietTimeEnd = quietEnd;
        }

        /// <summary>
        /// Equal start and end hours mean there is no quiet period. Otherwise the method finds the
        /// next start and the next end at or after the predicted send time; if the end comes first,
        /// the message falls inside quiet time and is delayed to that end. Example: quiet hours 22
        /// to 8 and a message due at 23:30 give a next start of tomorrow 22:00 and a next end of
        /// tomorrow 08:00, so 8.5 hours are added. Due at 12:00, the start (22:00 today) comes
        /// first and nothing changes.
        /// </summary>
        private void ResolveTimeForQuietTime(NotificationQueueItem item)
        {
            if (quietTimeStart == quietTimeEnd)
            {
                return;
            }

            DateTime dateTimeNow = dateTimeNowForUnitTesting ?? DateTime.Now;
            DateTime predictedMessageTime = dateTimeNow.AddSeconds(item.seconds);
            // A start or end hour that falls exactly on the predicted time counts as not yet
            // passed, because only an earlier one is moved to the next day.
            DateTime quietStart = new DateTime(predictedMessageTime.Year, predictedMessageTime.Month, predictedMessageTime.Day, quietTimeStart, 0, 0);
            if (quietStart < predictedMessageTime)
            {
                quietStart = quietStart.AddDays(1);
            }
            DateTime quietEnd = new DateTime(predictedMessageTime.Year, predictedMessageTime.Month, predictedMessageTime.Day, quietTimeEnd, 0, 0);
            if (quietEnd < predictedMessageTime)
            {
                quietEnd = quietEnd.AddDays(1);
            }
            if (quietStart > quietEnd)
            {
                TimeSpan additionalTimeSpan = quietEnd - predictedMessageTime;
                item.seconds += (int)additionalTimeSpan.TotalSeconds;
            }
        }

        /// <summary>
        /// Returns the first template of the given type in game-data order, or null; callers treat
        /// null as meaning there is no notification of this kind.
        /// </summary>
        private LocalNotificationItem GetLocalNotificationItem(LocalNotificationType type)
        {
            IEnumerable<LocalNotificationItem> allNotificationItems = Service.Get<GameData>().GetItemsByType<LocalNotificationItem>();
            foreach (LocalNotificationItem item in allNotificationItems)
            {
                if (item.Type == type)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns every template of the given type, possibly none; used where one type can yield
        /// several messages.
        /// </summary>
        private List<LocalNotificationItem> GetLocalNotificationItems(LocalNotificationType type)
        {
            IEnumerable<LocalNotificationItem> allNotificationItems = Service.Get<GameData>().GetItemsByType<LocalNotificationItem>();
            List<LocalNotificationItem> items = new List<LocalNotificationItem>();
            foreach (LocalNotificationItem item in allNotificationItems)
            {
                if (item.Type == type)
                {
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>
        /// Produces one candidate per character whose active task still has time left, due when the
        /// task ends, with $C and $M filled from the character name and the task title. The list
        /// then passes through grouping.
        /// </summary>
        private List<NotificationQueueItem> BuildMomentCompleteNotifications()
        {
            List<NotificationQueueItem> notifications = new List<NotificationQueueItem>();
            LocalNotificationItem item = GetLocalNotificationItem(LocalNotificationType.MomentComplete);
            if (item == null)
            {
                return notifications;
            }
            Location location = Service.Get<Location>();
            if (location == null)
            {
                return notifications;
            }
            IEnumerable<KeyValuePair<int, Entity>> entities = location.GetEntities<CharacterItem>();
            foreach (KeyValuePair<int, Entity> pair in entities)
            {
                Entity entity = pair.Value;
                TaskItem.Instance activeTask = entity.CharacterActiveTask;
                if (activeTask != null)
                {
                    int seconds = activeTask.TaskSecondsRemaining;
                    if (seconds > 0)
                    {
                        // The character name is looked up in game data by the entity's UID rather
                        // than read from the entity.
                        String characterName = Service.Get<GameData>().GetItem<CharacterItem>(entity.UID).Name;
                        String momentName = activeTask.Item.Title;

                        Dictionary<string, string> replacements = new Dictionary<string, string>{
                            {"$C", characterName}, 
                            {"$M", momentName}
                        };

                        notifications.Add(NotificationQueueItem.BuildFromTemplate(item, replacements, seconds));
                    }
                }
            }

            return ReplaceAnyMomentCompleteGroups(notifications);
        }

        /// <summary>
        /// Sorts by time and groups moments that end within momentGroupingTime of the group's first
        /// member. Example: with a window of 300 and ends at 100, 250, 380 and 900, the first three
        /// form a group because 380 ≤ 100 + 300, and 900 starts a new group. Without a grouped
        /// template the single messages are returned unchanged.
        /// </summary>
        private List<NotificationQueueItem> ReplaceAnyMomentCompleteGroups(List<NotificationQueueItem> singleNotifications)
        {
            LocalNotificationItem groupItem = GetLocalNotificationItem(LocalNotificationType.GroupedMomentsComplete);
            if (groupItem == null)
            {
                return singleNotifications;
            }
            singleNotifications.Sort((NotificationQueueItem item1, NotificationQueueItem item2) => 
                                     {
                                        return item1.seconds.CompareTo(item2.seconds);
                                     });

            List<NotificationQueueItem> groupedNotifications = new List<NotificationQueueItem>();
            List<NotificationQueueItem> currentGroup = new List<NotificationQueueItem>();
            // A large starting value, so the first item does not trigger a flush of the
            // still-empty group.
            int currentGroupTime = 9999999;
            for (int i=0; i<singleNotifications.Count; i++)
            {
                NotificationQueueItem item = singleNotifications[i];
                if (item.seconds > currentGroupTime + momentGroupingTime)
                {
                    // Flushing copies the group members into the output, so the group must be
                    // cleared afterwards for the next group to start empty.
                    FlushMomentGroups(ref currentGroup, ref groupedNotifications, groupItem);
                    currentGroup.Clear();
                }
                if (currentGroup.Count == 0)
                {
                    currentGroupTime = item.seconds;
                }
                currentGroup.Add(item);
            }
            // Flushes the last group, which the loop always leaves pending.
            FlushMomentGroups(ref currentGroup, ref groupedNotifications, groupItem);

            return groupedNotifications;
        }

        /// <summary>
        /// A single member passes through unchanged. Two or more members become one
        /// grouped-template message with no text replacements, timed at the last member's end plus
        /// the template offset. An empty group adds nothing.
        /// </summary>
        private void FlushMomentGroups(ref List<NotificationQueueItem> currentGroup, ref List<NotificationQueueItem> outputNotifications, LocalNotificationItem groupedTemplate)
        {
            int groupCount = currentGroup.Count;
            if (groupCount == 0)
            {
                return;
            }

            if (groupCount == 1)
            {
                outputNotifications.AddRange(currentGroup);
            }
            else
            {
                outputNotifications.Add(NotificationQueueItem.BuildFromTemplate(groupedTemplate, null, currentGroup[currentGroup.Count - 1].seconds));
            }
        }

        /// <summary>
        /// Produces one candidate per building in construction state with time left, due when
        /// construction completes, with $B set to the building title.
        /// </summary>
        private List<NotificationQueueItem> BuildConstructionCompleteNotifications()
        {
            List<NotificationQueueItem> notifications = new List<NotificationQueueItem>();
            LocalNotificationItem item = GetLocalNotificationItem(LocalNotificationType.ConstructionComplete);
            if (item == null)
            {
                return notifications;
            }
            Location location = Service.Get<Location>();
            if (location == null)
            {
                return notifications;
            }
            IEnumerable<KeyValuePair<int, Entity>> entities = location.GetEntities<EntityItem>();
            List<Entity> constructBuildings = new List<Entity>();
            foreach (KeyValuePair<int, Entity> pair in entities)
            {
                if (pair.Value.IsBuilding && pair.Value.IsConstructState)
                {
                    constructBuildings.Add(pair.Value);
                }
            }
            foreach (Entity entity in constructBuildings)
            {
                // The int cast drops any fraction, and a result of zero or less yields no message.
                int seconds = (int)entity.TimeToCompleteCurrentAction;
                if (seconds > 0)
                {
                    String buildingName = entity.Item.Title;

                    Dictionary<string, string> replacements = new Dictionary<string, string>{
                        {"$B", buildingName}
                    };

                    notifications.Add(NotificationQueueItem.BuildFromTemplate(item, replacements, seconds));
                }
            }

            return notifications;
        }

        /// <summary>
        /// Produces one candidate per locked chunk whose unlock still has time left, using the
        /// template text unchanged.
        /// </summary>
        private List<NotificationQueueItem> BuildChunkUnlockCompleteNotifications()
        {
            List<NotificationQueueItem> notifications = new List<NotificationQueueItem>();
            LocalNotificationItem item = GetLocalNotificationItem(LocalNotificationType.ChunkUnlockComplete);
            if (item == null)
            {
                return notifications;
            }
            Location location = Service.Get<Location>();
            if (location == null)
            {
                return notifications;
            }
            IEnumerable<KeyValuePair<int, Entity>> entities = location.GetEntities<ChunkItem>();
            List<Entity> constructChunks = new List<Entity>();
            foreach (KeyValuePair<int, Entity> pair in entities)
            {
                if (!pair.Value.Unlocked && pair.Value.TimeToCompleteCurrentAction > 0)
                {
                    constructChunks.Add(pair.Value);
                }
            }
            foreach (Entity entity in constructChunks)
            {
                notifications.Add(NotificationQueueItem.BuildFromTemplate(item, null, (int)entity.TimeToCompleteCurrentAction));
            }

            return notifications;
        }

        /// <summary>
        /// Covers buildings out of construction that have an action running. Each candidate names
        /// the building and one qualifying reward from its current sequence step, and is due when
        /// the action completes.
        /// </summary>
        private List<NotificationQueueItem> BuildResourceCollectReadyNotifications()
        {
            List<NotificationQueueItem> notifications = new List<NotificationQueueItem>();
            LocalNotificationItem item = GetLocalNotificationItem(LocalNotificationType.ResourceCollectReady);
            if (item == null)
            {
                return notifications;
            }
            Location location = Service.Get<Location>();
            PlayerData player = Service.Get<PlayerData>();
            if (location == null || player == null)
            {
                return notifications;
            }
            IEnumerable<KeyValuePair<int, Entity>> entities = location.GetEntities<EntityItem>();
            List<Entity> constructBuildings = new List<Entity>();
            foreach (KeyValuePair<int, Entity> pair in entities)
            {
                if (pair.Value.IsBuilding && !pair.Value.IsConstructState && pair.Value.TimeToCompleteCurrentAction > 0)
                {
                    constructBuildings.Add(pair.Value);
                }
            }
            foreach (Entity entity in constructBuildings)
            {
                // Get the reward types and loop thru
                List<string> rewardTypes = new List<string>();
                foreach (string stepReward in entity.CurrentSequenceStep.Rewards)
                {
                    int rewardValue;
                    string rewardType;
                    GameData.ScalarOperation rewardModifier;
                    GameData.ParseReward(stepReward, out rewardValue, out rewardType, out rewardModifier);
                    // A reward counts only with a positive amount and a type outside the ignore
                    // list. A resource item must also be an active drop for the player, while
                    // non-resource types are always allowed.
                    if (rewardValue > 0 && !rewardTypesToIgnore.Contains(rewardType))
                    {
                        ResourceItem resourceItem;
                        bool isResource = Service.Get<GameData>().TryGetItem(rewardType, out resourceItem);
                        if (!isResource || player.IsActiveResourceDrop(rewardType))
                        {
                            rewardTypes.Add(rewardType);
                        }
                    }
                }

                int typesCount = rewardTypes.Count;
                // A building with no qualifying reward gets no message. The int overload of Range
                // excludes its upper bound, so any collected type can be picked, and a type listed
                // twice is twice as likely to be picked.
                if (typesCount > 0)
                {
                    string randomRewardKey = rewardTypes[UnityEngine.Random.Range(0, typesCount)];
                    GameItem randomRewardType = (GameItem)Service.Get<GameData>().GetItem(randomRewardKey);
                    String buildingName = entity.Item.Title;
                    String rewardName = randomRewardType.Title;

                    Dictionary<string, string> replacements = new Dictionary<string, string>{
                        {"$B", buildingName}, 
                        {"$R", rewardName}
                    };

                    notifications.Add(NotificationQueueItem.BuildFromTemplate(item, replacements, (int)entity.TimeToCompleteCurrentAction));
                }
            }

            return notifications;
        }

        /// <summary>
        /// Every ExitGame template gives one message with a base time of zero, so it fires at the
        /// template's OffsetTime, still subject to the first-message minimum and to spacing.
        /// </summary>
        private List<NotificationQueueItem> BuildExitGameNotifications()
        {
            List<NotificationQueueItem> notifications = new List<NotificationQueueItem>();
            List<LocalNotificationItem> items = GetLocalNotificationItems(LocalNotificationType.ExitGame);
            for (int i=0; i<items.Count; i++)
            {
                notifications.Add(NotificationQueueItem.BuildFromTemplate(items[i], null, 0));
            }

            return notifications;
        }

        /// <summary>
        /// Produces a single message due at the daily quest reset; there is none when the player or
        /// the module is missing, or when the time until reset is not positive.
        /// </summary>
        private List<NotificationQueueItem> BuildNewDailyQuestNotifications()
        {
            List<NotificationQueueItem> notifications = new List<NotificationQueueItem>();
            LocalNotificationItem item = GetLocalNotificationItem(LocalNotificationType.NewDailyQuest);
            if (item == null)
            {
                return notifications;
            }

            int secondsUntilReset = 0;
            GamePlayer player = Service.Get<GamePlayer>();
            if (player != null)
            {
                DailyQuestModule dailyQuestModule = player.GetModule<DailyQuestModule>();
                if (dailyQuestModule != null)
                {
                    secondsUntilReset = dailyQuestModule.ServerTimeUntilReset;
                }
            }

            if (secondsUntilReset > 0)
            {
                notifications.Add(NotificationQueueItem.BuildFromTemplate(item, null, secondsUntilReset));
            }

            return notifications;
        }

        /// <summary>
        /// Runs a full refresh while capturing each scheduled message and its final delay; the
        /// notifications are still scheduled with the plugin. An early return inside the refresh
        /// yields an empty list.
        /// </summary>
        public List<TestMessageOut> TestNotificationRefresh()
        {
            List<TestMessageOut> testMessages = new List<TestMessageOut>();
            testMessagesOut = testMessages;
            RefreshNotifications();
            testMessagesOut = null;
            return testMessages;
        }
    }
}
