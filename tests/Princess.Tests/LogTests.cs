/*
 * Checks the game's Log through LogCapture: the ErrorLevels mask filters entries, entries logged
 * before Start wait until Start delivers them, and Enabled false drops them.
 */
using Princess.Utils.Diagnostics;
using Xunit;

namespace Princess.Tests
{
	public class LogTests
	{
		[Fact]
		public void OnlyLevelsInTheMaskReachTheAppender()
		{
			LogCapture log = LogCapture.Start(LogLevel.Error | LogLevel.Warning);

			Log.Error("broken {0}", 7);
			Log.Warning("careful");
			Log.Info("chatter");
			Log.Critical("fatal");

			Assert.Equal(new[] { "broken 7" }, log.Messages(LogLevel.Error));
			Assert.Equal(new[] { "careful" }, log.Messages(LogLevel.Warning));
			// Info and Critical fall outside the mask, so only the Error and Warning entries
			// arrive: two in all.
			Assert.Equal(2, log.Entries.Count);
		}

		[Fact]
		public void EntriesBeforeStartAreQueuedThenDelivered()
		{
			var capture = new LogCapture();
			Log.Reset();
			Log.ErrorLevels = LogLevel.Error;
			Log.AddAppender(capture);

			Log.Error("early");
			// Appender added but Log not started, so the entry is held.
			Assert.Empty(capture.Entries);

			Log.Start();
			Assert.Equal(new[] { "early" }, capture.Messages(LogLevel.Error));
		}

		[Fact]
		public void DisabledLogDropsEverything()
		{
			LogCapture log = LogCapture.Start();
			Log.Enabled = false;
			Log.Error("lost");
			Log.Enabled = true;

			Assert.Empty(log.Entries);
		}
	}
}
