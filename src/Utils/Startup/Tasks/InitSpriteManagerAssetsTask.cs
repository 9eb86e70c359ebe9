/*
 * Starts SpriteManager initialization and completes or fails the task from the callback that
 * receives the success flag. The task stays pending until that callback runs.
 */
using Princess.Game.Asset;
using Princess.Utils;
using Princess.Utils.Startup;

namespace Princess.Utils.Startup.Tasks
{
	
	/// <summary>
	/// Initializes the SpriteManager and all of it cached spriteAssets.
	/// </summary>
	public class InitSpriteManagerAssetsTask : StartupTask
	{
		public InitSpriteManagerAssetsTask() : base()
		{
		}
		
		public override void Start()
		{
			this.Description = "Initialize Sprite Manager Assets";
			Service.Get<SpriteManager>().Initialize(this.InitializeComplete);
		}
		
		private void InitializeComplete(bool success)
		{
			if (!success)
			{
				this.Failed("Failed to initialize sprite manager assets");
				return;
			}
			
			this.Complete();
		}
	}
	
}
