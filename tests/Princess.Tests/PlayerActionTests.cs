using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.World;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace Princess.Tests
{
	public class PlayerActionTests : IDisposable
	{
		static readonly string[] Answers = { "click acknowledge_button", "type age_text_field 30", "click confirm_button", "click story_unlock_button" };

		readonly string dataDir = Path.Combine(Path.GetTempPath(), "princess-action-tests-" + Guid.NewGuid().ToString("N"));
		readonly LogCapture log;
		readonly ITestOutputHelper output;
		StartHost host;

		public PlayerActionTests(ITestOutputHelper output)
		{
			this.output = output;
			EngineHost.Reset();
			Service.ResetAll();
			UnityEngine.Debug.Quiet = true;
			EngineHost.PersistentDataPath = dataDir;
			log = LogCapture.Start();
		}

		public void Dispose()
		{
			EngineHost.Reset();
			Service.ResetAll();
			Log.Reset();
			UnityEngine.Debug.Quiet = false;
			if (host != null)
			{
				host.Dispose();
			}
			try
			{
				Directory.Delete(dataDir, true);
			}
			catch (IOException)
			{
			}
		}

		void StartToHome()
		{
			host = new StartHost();
			host.EnsureCdn();
			host.Start(typeof(Core));
			int next = 0;
			for (int frame = 0; frame < 3000 && StartHost.CurrentStateName != "HomeState"; frame++)
			{
				while (next < Answers.Length && host.Execute(Answers[next]) == StartHost.CommandResult.Done)
				{
					next++;
				}
				host.Frame();
			}
			Assert.Equal("HomeState", StartHost.CurrentStateName);
			EngineHost.RunFrames(10);
		}

		[Fact]
		public void Explore()
		{
			StartToHome();
			output.WriteLine(WorldInput.Look());
			foreach (var kv in Service.Get<Location>().GetEntities<EntityItem>())
			{
				Entity e = kv.Value;
				output.WriteLine(e.UID + " key " + e.ServerInstanceId + " sm " + (e.HasStateMachine ? e.StateMachine.CurrentState.ToString() : "-"));
			}
			foreach (string m in log.Messages(LogLevel.Error).Concat(log.Messages(LogLevel.Warning)))
			{
				output.WriteLine("LOG " + m);
			}
		}
	}
}
