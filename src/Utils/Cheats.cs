namespace Princess.Utils
{
	/// <summary>
	/// Tuning values for cameras, culling and debug behaviour, read and changed through the
	/// static fields (the cheat menu, LocationCamera and the loading screen write some of them).
	/// An instance is registered as a service at boot, which only marks that cheats exist; the
	/// values are shared by all.
	/// </summary>
	public class Cheats
	{
		// Location camera zoom range (world units of camera distance); LocationCamera replaces
		// these with the CAMERA_*_ZOOM constants of the game data when it loads them.
		public static float LocationCameraMinZoomDistance = 300f;
		public static float LocationCameraMaxZoomDistance = 1500f;
		public static float LocationCameraEpicMinZoomDistance = 250f;
		public static float LocationCameraEpicMaxZoomDistance = 500f;

		/// <summary>
		/// Zoom percentage forced on exterior moments; 0 means no override.
		/// </summary>
		public static float LocationCameraMomentPercentZoom = 0f;

		/// <summary>
		/// Camera distance used when a screen frames a building with no facade zoom of its own.
		/// </summary>
		public static float LocationCameraUIBuildingZoomValue = 400f;

		/// <summary>
		/// Height limit of the audio listener; 200 means "not overridden", so the
		/// AUDIO_LISTENER_MAX_Y game data constant is used.
		/// </summary>
		public static float LocationCameraAudioMaxY = 200f;

		/// <summary>
		/// Fraction of the velocity removed per second while the camera coasts.
		/// </summary>
		public static float LocationCameraPanFriction = 5f;

		/// <summary>
		/// Lerp rates (per second) of the camera move and zoom when a screen frames a character.
		/// </summary>
		public static float LocationCameraUICharacterMovementSpeed = 5f;
		public static float LocationCameraUICharacterZoomSpeed = 5f;

		// Auto-pan while dragging an entity at the screen edge.
		public static float CameraAutoPanMaxSpeed = 100f;
		public static float CameraAutoPanAcceleration = 10f;

		/// <summary>
		/// Extra camera pitch in degrees at full zoom-out.
		/// </summary>
		public static float AdditiveCameraAngleAtMaxZoom = 10f;

		// Culling of world objects outside the view.
		public static bool CullScene = true;
		public static float CullLoadPadDistance = 100f;
		public static float CullUnloadPadDistance = 200f;

		/// <summary>
		/// Seconds added before a downloaded bundle counts as complete (the loading screen
		/// toggles it between 0 and 5).
		/// </summary>
		public static float BundleCompletionDelay = 0f;

		/// <summary>
		/// Seconds a rare doober waits before it is collected.
		/// </summary>
		public static float RareDooberCollectDelay = 1f;

		/// <summary>
		/// Editor frame cap; 0 or less means no cap.
		/// </summary>
		public static float DesiredFrameRate = 0f;

		/// <summary>
		/// Shows the debug text over entities and tasks (development environment only).
		/// </summary>
		public static bool ShowInGameDebugText = false;

		public Cheats()
		{
		}
	}
}
