using System;
using System.IO;
using Princess.Game.Config;
using Princess.Utils.Json;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The config and save file format: JsonUtils writes the JSON encrypted with a key and reads it
	/// back only with the same key.
	/// </summary>
	public class ConfigFileTests
	{
		[Fact]
		public void AConfigSavedEncryptedLoadsBackWithItsKeyAndNotWithAnother()
		{
			string file = "config-test-" + Guid.NewGuid().ToString("N") + "/config";
			try
			{
				var saved = new GameConfig();
				saved.ServerUrl = "http://127.0.0.1:9/game";
				JsonUtils.SaveToFileSystemEncrypted(file, saved, GameConfig.Salt());

				Assert.DoesNotContain("127.0.0.1", File.ReadAllText(file));

				var loaded = new GameConfig();
				Assert.True(JsonUtils.LoadFromFileSystemEncrypted(file, loaded, GameConfig.Salt()));
				Assert.Equal(saved.ServerUrl, loaded.ServerUrl);

				var refused = new GameConfig();
				refused.ServerUrl = "untouched";
				Assert.False(JsonUtils.LoadFromFileSystemEncrypted(file, refused, GameConfig.Salt("another key")));
				Assert.Equal("untouched", refused.ServerUrl);
			}
			finally
			{
				Directory.Delete(Path.GetDirectoryName(file), true);
			}
		}
	}
}
