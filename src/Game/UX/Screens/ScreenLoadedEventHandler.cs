/*
 * Parameterless callback signature for a loaded screen. It carries no data, so a handler gets any
 * screen state it needs elsewhere.
 */
using Fabric;
using Pathfinding.ClipperLib;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Server.Commands.CraftCommand;
using Princess.Game.Server.Commands.PlayerScalarCommands;
using Princess.Game.Server.Commands.SellItemCommand;
using Princess.Game.UX.Elements;
using Princess.Game.UX.Layer;
using Princess.Utils;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Princess.Game.Data;

namespace Princess.Game.UX.Screens
{
    public delegate void ScreenLoadedEventHandler();
}
