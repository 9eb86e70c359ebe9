/*
 * Startup task callbacks: one for completion with no data, and one for progress with a float
 * percentage and a description.
 */
using Princess.Game.UX.Screens;
using UnityEngine;

namespace Princess.Utils.Startup
{
    public delegate void StartupTaskComplete();
    public delegate void StartupTaskProgress( float percentage, string description );
}
