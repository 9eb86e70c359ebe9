// Namespaces that the game's `using` lines name and that hold nothing the code uses: declared
// empty so that those lines compile. Namespaces that would hide a type used elsewhere are not here.

namespace Cytera.ELVOFENAnalytics
{
}

namespace Cytera.MobileNetwork
{
}

namespace DG.Tweening
{
}

namespace EpPathFinding.cs
{
}

namespace ExcaliburUnity.Dot2Dot
{
}

namespace Fabric.Core
{
}

namespace Fabric.Core.Utils
{
}

namespace FastEditor
{
}

namespace FastEditor.Core
{
}

namespace P31.WebHelpers
{
}

namespace P31RestKit
{
}

namespace Pathfinding.ClipperLib
{
}

namespace Pathfinding.RVO.Sampled
{
}

namespace Princess.Animation
{
}

namespace Princess.Assets
{
}

namespace Princess.Core
{
}

namespace Princess.Data
{
}

namespace Princess.Datastore
{
}

namespace Princess.FX
{
}

namespace Princess.Game.Abtest
{
}

namespace Princess.Game.BiGames
{
}

namespace Princess.Game.Bundle
{
}

namespace Princess.Game.Cameras.Modifier
{
}

namespace Princess.Game.Combat
{
}

namespace Princess.Game.constants
{
}

namespace Princess.Game.Controllers.Startup
{
}

namespace Princess.Game.Data.Extensions
{
}

namespace Princess.Game.Data.Items.Definitions
{
}

namespace Princess.Game.Data.Items.Vendor
{
}

namespace Princess.Game.Data.Json
{
}

namespace Princess.Game.Data.PatchPipeline
{
}

namespace Princess.Game.Data.QuestData
{
}

namespace Princess.Game.Data.QuestTasks
{
}

namespace Princess.Game.Data.RBO
{
}

namespace Princess.Game.Data.Stats
{
}

namespace Princess.Game.Data.Types
{
}

namespace Princess.Game.Data.Util
{
}

namespace Princess.Game.DLC
{
}

namespace Princess.Game.Editor
{
}

namespace Princess.Game.Error
{
}

namespace Princess.Game.Floaters
{
}

namespace Princess.Game.Flow.GameState
{
}

namespace Princess.Game.Gardening
{
}

namespace Princess.Game.Gesture
{
}

namespace Princess.Game.Graphics.Tween
{
}

namespace Princess.Game.Inputs
{
}

namespace Princess.Game.Inventory
{
}

namespace Princess.Game.IO
{
}

namespace Princess.Game.Meta
{
}

namespace Princess.Game.Midnight
{
}

namespace Princess.Game.Npc
{
}

namespace Princess.Game.Platform
{
}

namespace Princess.Game.Player.Achievement
{
}

namespace Princess.Game.Player.Inventory
{
}

namespace Princess.Game.Player.Items
{
}

namespace Princess.Game.Player.Module.BackpackModule
{
}

namespace Princess.Game.Player.Module.BankModule
{
}

namespace Princess.Game.Player.Module.ProfileModule
{
}

namespace Princess.Game.Player.Module.StagingModule
{
}

namespace Princess.Game.Player.Quests
{
}

namespace Princess.Game.Player.Scalar
{
}

namespace Princess.Game.Player.Stats
{
}

namespace Princess.Game.Plugin
{
}

namespace Princess.Game.Plugins.Facebook
{
}

namespace Princess.Game.Quests
{
}

namespace Princess.Game.Room
{
}

namespace Princess.Game.Scenes
{
}

namespace Princess.Game.Server.Commands.CraftCommand
{
}

namespace Princess.Game.Server.Commands.DeviceLog
{
}

namespace Princess.Game.Server.Commands.PlayerScalarCommands
{
}

namespace Princess.Game.Server.Commands.SellItemCommand
{
}

namespace Princess.Game.Server.Utils.GcsHelper
{
}

namespace Princess.Game.Server.Veltanor.TransferObjects.Reward
{
}

namespace Princess.Game.Social
{
}

namespace Princess.Game.Social.Requests
{
}

namespace Princess.Game.Sound
{
}

namespace Princess.Game.Tags
{
}

namespace Princess.Game.Tasking
{
}

namespace Princess.Game.Tutorial
{
}

namespace Princess.Game.UglyArt
{
}

namespace Princess.Game.UI
{
}

namespace Princess.Game.UX.Components
{
}

namespace Princess.Game.UX.Elements.Adapter
{
}

namespace Princess.Game.UX.Layer
{
}

namespace Princess.Game.UX.Notifications
{
}

namespace Princess.Game.UX.Presenters
{
}

namespace Princess.Game.UX.Screens.Base
{
}

namespace Princess.Game.UX.Social
{
}

namespace Princess.Game.UX.Views
{
}

namespace Princess.Game.Vehicles
{
}

namespace Princess.Game.View
{
}

namespace Princess.Game.View.UX.UI
{
}

namespace Princess.Game.World.EntityModules
{
}

namespace Princess.Game.World.Items
{
}

namespace Princess.Game.World.Module.State
{
}

namespace Princess.Game.World.State
{
}

namespace Princess.Loader.FX
{
}

namespace Princess.Network.Packets
{
}

namespace Princess.Persistence
{
}

namespace Princess.Plugin.IGNReviewer
{
}

namespace Princess.Plugin.MetricsProxy
{
}

namespace Princess.Plugin.Notification
{
}

namespace Princess.REST
{
}

namespace Princess.UI
{
}

namespace Princess.Utils.AI
{
}

namespace Princess.Utils.Analytics
{
}

namespace Princess.Utils.Device
{
}

namespace Princess.Utils.Diagnostics.Matrix
{
}

namespace Princess.Utils.Diagnostics.Perforce
{
}

namespace Princess.Utils.Diagnostics.WatchDog
{
}

namespace Princess.Utils.Event
{
}

namespace Princess.Utils.Extensions
{
}

namespace Princess.Utils.Helpers
{
}

namespace Princess.Utils.IDUtil
{
}

namespace Princess.Utils.Json.Legacy
{
}

namespace Princess.Utils.Localization
{
}

namespace Princess.Utils.Network
{
}

namespace Princess.Utils.Network.Packets
{
}

namespace Princess.Utils.ObjectModel
{
}

namespace Princess.Utils.Plugins.Swrve
{
}

namespace Princess.Utils.Raf
{
}

namespace Princess.Utils.Unity
{
}

namespace Princess.UX.Shop
{
}

namespace Princess.World
{
}

namespace RSG
{
}
