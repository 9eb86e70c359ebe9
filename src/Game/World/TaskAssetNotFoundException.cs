/*
 * Exception whose message names the task uid and the missing asset's name and uid.
 */
using System;

namespace Princess.Game.World
{
    public class TaskAssetNotFoundException : Exception
    {
        public TaskAssetNotFoundException( string taskUid, string assetName, string assetUid )
            : base( "Cound not find asset '" + assetName + ":" + assetUid + "' for task '" + taskUid + "'" )
        {
        }
    }
}
