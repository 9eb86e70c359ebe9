using System;
using System.IO;
using System.Linq;
using Boomlagoon.JSON;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Module.Market;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Server.Veltanor;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Json;
using Princess.Utils.MetaData;
using UnityEngine;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// Game data through the code's own loading path (GameData.Load, ProcessCatalog, Init) and the
	/// rules that rest on it: items by uid and type, patch overrides, constants, rewards, refused
	/// catalogs, and task and quest state changes.
	/// </summary>
	public class GameDataTests : IDisposable
	{
		readonly LogCapture log;
		readonly string assetsPath = EngineHost.AssetsPath;

		public GameDataTests()
		{
			EngineHost.Reset();
			Service.ResetAll();
			log = LogCapture.Start();
		}

		public void Dispose()
		{
			EngineHost.AssetsPath = assetsPath;
			Service.ResetAll();
			EngineHost.Reset();
		}

		static string TestData(string name)
		{
			return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "GameData", name));
		}

		static string ShippedAssets()
		{
			DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "Assets", "Resources")))
			{
				dir = dir.Parent;
			}
			Assert.NotNull(dir);
			return Path.Combine(dir.FullName, "Assets");
		}

		static string ShippedData(string path)
		{
			return File.ReadAllText(Path.Combine(ShippedAssets(), "Data", path));
		}

		/// <summary>
		/// What StartupDataTask and BaseDataStartupTask do with the data, without the asset system:
		/// each file through GameData.Load, then ProcessCatalog, the player on the simulated server,
		/// its modules, the market and Init.
		/// </summary>
		static GameData LoadAsTheStartDoes(params string[] jsonFiles)
		{
			Service.Set(new GameEvents());
			Service.Set(new BI());
			Service.Set<IServerAPI>(new ServerAPISimulation());
			GameData gameData = Service.Set(new GameData());
			foreach (string json in jsonFiles)
			{
				gameData.Load(json);
			}
			gameData.ProcessCatalog();
			LevelUpData levelUpData = Service.Set(new LevelUpData());
			GamePlayer player = Service.Set(new GamePlayer());
			player.AttachModules();
			Assert.Null(player.LoadPlayerData());
			Service.Set(new MarketData());
			Service.Set(new CharacterLevelUpData());
			gameData.Init();
			levelUpData.Init();
			return gameData;
		}

		static void RunServerReplies()
		{
			// The simulated server applies each reply on the next game frame.
			for (int i = 0; i < 3; i++)
			{
				Service.Get<GameEvents>().UpdateFrame(0.1f);
			}
		}

		[Fact]
		public void ShippedStartupCatalogBasePatchAndLocationLoadThroughTheGamesPath()
		{
			// The startup catalog is read from Resources as StartupDataTask reads it; the base patch
			// and the location file are the "data" bundle's assets.
			EngineHost.AssetsPath = ShippedAssets();
			TextAsset startup = Resources.Load<TextAsset>("Design/Data/startup");
			Assert.NotNull(startup);
			GameData data = LoadAsTheStartDoes(startup.text, ShippedData("Design/Data/Patches/base.json"));
			PlayerData player = Service.Get<PlayerData>();

			Assert.Equal("Something went wrong", Service.Get<StringData>().GetString("su_str_error_generic_title"));
			Assert.True(data.GetItem<ConstantItem>("KEEP_ALIVE_DISPATCH_WAIT_TIME").IntValue > 0);
			foreach (string name in new[] { "TOTAL_MESSAGE_LIMIT", "FIRST_MESSAGE_MINIMUM_TIME", "MINIMUM_MESSAGE_SEPARATION_TIME", "THROTTLE_WINDOW_COUNT", "THROTTLE_WINDOW_TIME", "MOMENT_GROUPING_TIME", "QUIET_TIME_START", "QUIET_TIME_END" })
			{
				data.GetItem<ConstantItem>("LOCAL_NOTIFICATION_" + name).IntValue.ToString();
			}
			string location = data.GetItem<ConstantItem>("DEFAULT_LOCATION").Value;
			Assert.NotNull(data.GetItem<LocationItem>(location));
			ContentGroupItem story = data.GetItem<ContentGroupItem>("cg_bnb");
			Assert.Equal(new Vector2(4, 4), data.GetItem<EntityItem>(story.InitialWorldStateEntity).Footprint);
			Assert.Equal("Brambleberry Nook", story.Title);
			Assert.Equal(25, player.GetScalar("hard"));
			Assert.Equal(300, player.GetScalar("soft"));
			Assert.Equal(1, player.GetScalar("level"));
			// The market lists the starting cottage and well too, so a stored one has its tile to be placed back.
			Assert.Equal(6, Service.Get<MarketData>().Count());
			// A task that is neither mobile nor exterior sends its characters into its destination; the east plot says the level it needs.
			Assert.All(data.GetItemsByType<TaskItem>(), t => Assert.True(t.HasDestination || t.Mobile || t.IsExterior, t.Uid));
			ChunkItem east = data.GetItem<ChunkItem>("chunk_bnb_east");
			Assert.Contains(east.UnlockLevel + "*level", east.Requirement);
			Assert.Equal("char_bnb_rose", data.GetItem<OutfitItem>("outfit_bnb_rose_default").Character);
			Assert.Equal("10*hard", Princess.Game.Data.Tables.SpeedUpCostTable.GetSpeedUpCost(1000));

			// Picking the story raises its scalar, which starts the first quest.
			Assert.False(data.GetItem<QuestItem>("quest_bnb_welcome").HasStarted);
			data.GiveReward(story.Uid);
			Assert.True(data.GetItem<QuestItem>("quest_bnb_welcome").HasStarted);

			// The location file gives the chunks, entities and camera that LoadFromBaseData reads.
			Location loc = new Location();
			((IJsonSerializable)loc).FromJson(JSONObject.Parse(ShippedData("Design/Data/Locations/" + location + ".json")));
			Assert.True(loc.HasBaseData);
			Assert.Equal(location, loc.Name);
			Assert.Equal(new Vector2(110, 110), loc.CameraTarget);
			Assert.True(loc.CameraDistance > 0);
			Assert.Empty(log.Messages(LogLevel.Critical));
		}

		[Fact]
		public void DailiesAreGeneratedWhenNoDailyOfTheEasiestDifficultyIsThere()
		{
			// The shipped wood daily moved to difficulty 1 leaves the difficulty 0 pool empty, so the
			// first of the two slots is skipped and the second still gets one.
			EngineHost.AssetsPath = ShippedAssets();
			TextAsset startup = Resources.Load<TextAsset>("Design/Data/startup");
			LoadAsTheStartDoes(startup.text, ShippedData("Design/Data/Patches/base.json"),
				"{\"content\": {\"DailyQuestObjective\": {\"objects\": [{\"uid\": \"dq_bnb_wood\", \"difficulty\": 1}]}}}");
			DailyQuestModule dailies = Service.Get<GamePlayer>().GetModule<DailyQuestModule>();

			dailies.GenerateDailyObjectives();
			Assert.Equal(1, Assert.Single(dailies.ActiveDailyObjectives).Item.Difficulty);
		}

		[Fact]
		public void TwoPatchesGiveItemsByUidAndTypeAndTheLaterOverridesFieldsButNotLoadedStrings()
		{
			GameData data = new GameData();
			Service.Set(data);
			data.Load(TestData("patch_first.json"));
			data.Load(TestData("patch_second.json"));
			data.ProcessCatalog();

			EntityItem hut = data.GetItem<EntityItem>("ent_hut");
			Assert.Same(hut, data.GetItem("ent_hut"));
			Assert.Equal("hut_b", hut.InWorldArt);
			Assert.Equal(new Vector2(2, 3), hut.Footprint);
			Assert.True(hut.HasTag("@MARKET"));
			Assert.Equal(new[] { "ent_hut", "ent_well" }, data.GetItemsByType<EntityItem>().Select(e => e.Uid).OrderBy(u => u));
			Assert.IsType<TaskItem>(data.GetItem("task_away"));
			Assert.False(data.TryGetItem<EntityItem>("task_away", out EntityItem notAnEntity));
			Assert.Throws<InvalidUidException>(() => data.GetItem("nothing"));

			// A string already loaded by an earlier file keeps its text; new keys are added.
			Assert.Equal("Hut", hut.Title);
			Assert.Equal("Well", data.GetItem<EntityItem>("ent_well").Title);

			// Constants by name; a missing one reads as 0 or "" through the GetConstantItem* calls.
			Assert.Equal(30, data.GetConstantItemInt("TEST_WAIT"));
			Assert.Equal(1.5f, data.GetConstantItemFloat("TEST_RATE"));
			Assert.Equal("second", data.GetConstantItemString("TEST_NAME"));
			Assert.Equal(0, data.GetConstantItemInt("NO_SUCH_CONSTANT"));
			Assert.Equal(string.Empty, data.GetConstantItemString("NO_SUCH_CONSTANT"));
			Assert.Throws<InvalidUidException>(() => data.GetItem<ConstantItem>("NO_SUCH_CONSTANT"));
		}

		[Fact]
		public void MalformedCatalogsAreRefusedAndDuplicateUidsFailTheParse()
		{
			GameData data = new GameData();
			Service.Set(data);
			Assert.Throws<InvalidCatalogException>(() => data.Load("not json"));
			Assert.Throws<InvalidCatalogException>(() => data.Load("{\"sheets\": {}}"));
			Assert.Throws<InvalidCatalogException>(() => data.Load("{\"content\": {\"Constant\": {\"objects\": [{\"value\": \"1\"}]}}}"));
			Assert.Throws<InvalidCatalogException>(() => data.Load(null));

			// A refused file adds nothing: the good file loads alone afterwards.
			data.Load(TestData("patch_first.json"));
			data.Load("{\"content\": {\"Resource\": {\"objects\": [{\"uid\": \"coins\"}]}}}");
			Assert.Throws<ArgumentException>(() => data.ProcessCatalog());
		}

		[Fact]
		public void RewardStringsAreParsedAndGivenIntoPlayerData()
		{
			GameData.ParseReward("soft", out int amount, out string uid, out GameData.ScalarOperation op);
			Assert.Equal((1, "soft", GameData.ScalarOperation.Add), (amount, uid, op));
			GameData.ParseReward("12*soft", out amount, out uid, out op);
			Assert.Equal((12, "soft", GameData.ScalarOperation.Add), (amount, uid, op));
			GameData.ParseReward("3=level", out amount, out uid, out op);
			Assert.Equal((3, "level", GameData.ScalarOperation.Assign), (amount, uid, op));
			Assert.Throws<InvalidOperationException>(() => GameData.ParseReward("1*2*soft", out amount, out uid, out op));
			Assert.Throws<FormatException>(() => GameData.ParseReward("many*soft", out amount, out uid, out op));

			GameData data = LoadAsTheStartDoes(TestData("patch_first.json"));
			PlayerData player = Service.Get<PlayerData>();
			Assert.Equal(10, player.GetScalar("coins"));
			data.GiveRewards(new[] { "5*coins", "gems", "7=level" });
			Assert.Equal(15, player.GetScalar("coins"));
			Assert.Equal(1, player.GetScalar("gems"));
			Assert.Equal(7, player.GetScalar("level"));
			data.TakeReward("20*coins");
			Assert.Equal(0, player.GetScalar("coins"));
		}

		[Fact]
		public void QuestStartsWhenItsConditionIsMetAndItsStateGoesThroughTheServer()
		{
			GameData data = LoadAsTheStartDoes(TestData("patch_first.json"));
			PlayerData player = Service.Get<PlayerData>();
			QuestModule quests = Service.Get<GamePlayer>().GetModule<QuestModule>();
			QuestItem quest = data.GetItem<QuestItem>("quest_first");
			Assert.False(quest.HasStarted);

			data.GiveReward("3*gems");
			Assert.True(quest.HasStarted);
			RunServerReplies();
			Assert.Equal(QuestItem.QuestState.Available, quests.CurrentState("quest_first"));
			Assert.Equal((int)QuestItem.QuestState.Available, player.GetScalar("quest_first"));
		}

		[Fact]
		public void QuestWithoutAGiverOutfitIsViewedAndGoesInProgress()
		{
			GameData data = LoadAsTheStartDoes(TestData("patch_first.json"));
			QuestModule quests = Service.Get<GamePlayer>().GetModule<QuestModule>();
			data.GiveReward("3*gems");
			RunServerReplies();

			// quest_first names no quest giver: its content group is empty, and InProgress, which logs it, is reached.
			Assert.Equal(string.Empty, data.GetItem<QuestItem>("quest_first").ContentGroup);
			quests.ActiveQuests["quest_first"].Viewed(null);
			RunServerReplies();
			Assert.Equal(QuestItem.QuestState.InProgress, quests.CurrentState("quest_first"));
		}

		[Fact]
		public void ASequenceOfSeveralStepsRunsEachStepBeforeItsEndAction()
		{
			GameData data = new GameData();
			Service.Set(data);
			data.Load(TestData("patch_first.json"));
			data.Load("{\"content\": {\"Entity\": {\"objects\": [{\"uid\": \"ent_mill\", \"sequence\": \"seq_mill\"}]}, \"Sequence\": {\"objects\": [{\"uid\": \"seq_mill\", \"steps\": [\"step_mill_grind\", \"step_mill_bake\"], \"endAction\": \"STOP\"}]}, \"SequenceStep\": {\"objects\": [{\"uid\": \"step_mill_grind\"}, {\"uid\": \"step_mill_bake\"}]}}}");
			data.ProcessCatalog();

			// The first step's end moves on to the second; STOP ends the sequence only after the last.
			SequenceItem.Instance sequence = new SequenceItem.Instance(data.GetItem<EntityItem>("ent_mill").Sequence, false, 0f);
			sequence.EndStep(null);
			Assert.Equal("step_mill_bake", sequence.CurrentStep.item.Uid);
			sequence.EndStep(null);
			Assert.Null(sequence.CurrentStep);
		}

		[Fact]
		public void TaskWhoseCharacterIsNotInTheWorldIsForcedCompleteAndItsStateKeptAsAScalar()
		{
			GameData data = LoadAsTheStartDoes(TestData("patch_first.json"));
			Service.Set(new Location());
			TaskItem task = data.GetItem<TaskItem>("task_away");
			Assert.Equal(0, Service.Get<PlayerData>().GetScalar("task_away"));

			Assert.Throws<TaskAssetNotFoundException>(() => new TaskItem.Instance(task));
			Assert.Equal((int)TaskItem.TaskState.Complete, Service.Get<PlayerData>().GetScalar("task_away"));
		}
	}
}
