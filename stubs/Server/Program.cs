// The CDN replacement as a program: serves Assets/Cdn on the loopback root the config names until Enter or Ctrl+C.
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Princess.Server
{
	/// <summary>
	/// <c>dotnet run --project stubs/Server -- [--assets DIR] [--root URL]</c>: DIR is the Assets folder (default: the
	/// nearest Assets/ with Cdn/ above the working folder); URL defaults to cdnRoot of DIR/Config/config.json.
	/// </summary>
	public static class Program
	{
		/// <summary>Entry point.</summary>
		public static int Main(string[] args)
		{
			string assets = null;
			string root = null;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--assets" && i + 1 < args.Length)
				{
					assets = args[++i];
				}
				else if (args[i] == "--root" && i + 1 < args.Length)
				{
					root = args[++i];
				}
				else
				{
					Console.Error.WriteLine("usage: Princess.Server [--assets DIR] [--root URL]");
					return 2;
				}
			}
			assets = assets ?? FindAssets(Directory.GetCurrentDirectory());
			if (assets == null)
			{
				Console.Error.WriteLine("No Assets folder with Cdn/ found; pass --assets DIR");
				return 2;
			}
			root = root ?? CdnRootFromConfig(Path.Combine(assets, "Config", "config.json"));
			if (root == null)
			{
				Console.Error.WriteLine("No cdnRoot in " + Path.Combine(assets, "Config", "config.json") + "; pass --root URL");
				return 2;
			}
			using (GameServer game = GameServer.StartFromConfig(Path.Combine(assets, "Config", "config.json"), GameServer.DefaultDataDir, Console.WriteLine))
			using (CdnServer server = CdnServer.Start(assets, root))
			{
				server.RequestLogged = (path, status) => Console.WriteLine(status + " " + path);
				Console.WriteLine("CDN replacement serving " + server.Content.CdnPath + " at " + server.Root + " (Enter or Ctrl+C stops)");
				ManualResetEvent stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (s, e) =>
				{
					e.Cancel = true;
					stop.Set();
				};
				new Thread(() =>
				{
					Console.In.ReadLine();
					stop.Set();
				}) { IsBackground = true }.Start();
				stop.WaitOne();
			}
			return 0;
		}

		/// <summary>The cdnRoot of a plain config JSON file, or null.</summary>
		public static string CdnRootFromConfig(string file)
		{
			if (!File.Exists(file))
			{
				return null;
			}
			using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
			{
				JsonElement value;
				return doc.RootElement.TryGetProperty("cdnRoot", out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
			}
		}

		static string FindAssets(string start)
		{
			for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
			{
				string candidate = Path.Combine(dir.FullName, "Assets");
				if (Directory.Exists(Path.Combine(candidate, "Cdn")))
				{
					return candidate;
				}
			}
			return null;
		}
	}
}
