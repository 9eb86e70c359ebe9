using System.Collections.Generic;
using Boomlagoon.JSON;
using Princess.Utils.Json;

namespace Princess.Game.Config
{
    /// <summary>
    /// Base for each plugin's section under "plugins" in the game config. Subclasses are built
    /// through the creators registered with GameConfig.AddPluginConfigCreator.
    /// </summary>
    public abstract class PluginConfig : IJsonSerializable
    {
        public abstract JSONObject ToJson();
        public abstract void FromJson( JSONObject json );

        // All our Plugin JSON is in a dictionary format.
        public virtual Dictionary<string, string> TemplateMatches
        {
            // Null by default; subclasses override this to supply their own matches.
            get { return null; }
        }
    }
}
