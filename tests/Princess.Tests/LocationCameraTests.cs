using System;
using System.IO;
using Princess.Game.Cameras;
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Game.UserInput;
using Princess.Utils;
using UnityEngine;
using Xunit;

namespace Princess.Tests
{
	public class LocationCameraTests
	{
		[Fact]
		public void ZoomStaysWithinTheDataLimitsReadWhenGameDataIsReady()
		{
			EngineHost.Reset();
			Service.ResetAll();
			float min = Cheats.LocationCameraMinZoomDistance, max = Cheats.LocationCameraMaxZoomDistance;
			float epicMin = Cheats.LocationCameraEpicMinZoomDistance, epicMax = Cheats.LocationCameraEpicMaxZoomDistance;
			try
			{
				// What LocationCamera needs: input with at most two fingers, game events, and game
				// data loaded the way the startup loads it.
				Service.Set(new UserInputManager(2));
				GameEvents events = Service.Set(new GameEvents());
				var data = new GameData();
				data.Load(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "camera_constants.json")));
				data.ProcessCatalog();
				data.Init();
				Service.Set(data);

				// The scene's camera harness, which the constructor finds by name.
				var harness = new GameObject("LocationCamera");
				var cameraObject = new GameObject("Camera");
				cameraObject.AddComponent<Camera>();
				cameraObject.transform.SetParent(harness.transform, false);

				Cheats.LocationCameraEpicMaxZoomDistance = 1f;
				var camera = new LocationCamera(Vector3.zero, 600f, 30f);
				events.FireEvent(GameEventType.LOADING_GAME_DATA_READY);

				// The catalog's limits replace the defaults; a constant the data lacks falls back.
				Assert.Equal(200f, Cheats.LocationCameraMinZoomDistance);
				Assert.Equal(800f, Cheats.LocationCameraMaxZoomDistance);
				Assert.Equal(500f, Cheats.LocationCameraEpicMaxZoomDistance);

				// A pinch delta moves 2 units a step, clamped to [min, max].
				camera.Zoom(50f);
				Assert.Equal(500f, camera.ZoomDistance);
				camera.Zoom(1000f);
				Assert.Equal(200f, camera.ZoomDistance);
				camera.Zoom(-1000f);
				Assert.Equal(800f, camera.ZoomDistance);
				camera.ZoomToValue(10f);
				Assert.Equal(200f, camera.ZoomDistance);
				camera.ZoomToPercent(2f);
				Assert.Equal(800f, camera.ZoomDistance);

				// The shown camera eases to the clamped distance behind its aim target.
				for (int i = 0; i < 30; ++i)
				{
					events.UpdateFrame(1f / 15f);
				}
				Assert.InRange(Vector3.Distance(cameraObject.transform.position, camera.AimTarget), 799f, 801f);
			}
			finally
			{
				Cheats.LocationCameraMinZoomDistance = min;
				Cheats.LocationCameraMaxZoomDistance = max;
				Cheats.LocationCameraEpicMinZoomDistance = epicMin;
				Cheats.LocationCameraEpicMaxZoomDistance = epicMax;
				Service.ResetAll();
				EngineHost.Reset();
			}
		}
	}
}
