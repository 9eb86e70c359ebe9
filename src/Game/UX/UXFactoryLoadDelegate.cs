/*
 * Callback signature for a UX factory load, carrying one untyped cookie object that a handler
 * casts to the type it expects.
 */
using Boomlagoon.JSON;
using Fabric;
using P31.WebHelpers;
using Pathfinding.ClipperLib;
using Princess.Game.UX.Elements;
using Princess.Game.UX.Layer;
using Princess.Game.UX.Screens;
using Princess.Utils;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Princess.Game.UX
{
    public delegate void UXFactoryLoadDelegate( object cookie );
}
