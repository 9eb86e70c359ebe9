/*
 * Loads the "Constant" table as ConstantItem objects and, after loading, applies two boolean
 * constants to the HockeyApp plugin when both the plugin manager and that plugin are present. The
 * two tag strings are the row keys passed to TryGetItem.
 */
using Princess.Utils;
using Princess.Plugin;
using Princess.Plugin.HockeyApp;
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Tables
{
    public class ConstantTable : BaseTable<BaseItem>
    {
        public const string DISABLE_HOCKEYAPP_LOGGING_TAG = "DISABLE_ERROR_LOGGING_TO_HOCKEYAPP";
        public const string REPORT_UNIQUE_ID_TO_HOCKEYAPP_TAG = "REPORT_UNIQUE_ID_TO_HOCKEYAPP";

        // Table name
        public override string TableName
        {
            get { return "Constant"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new ConstantItem(row, catalog);
        }

        // Perform any post-processing on the data table after it has been loaded but before it is merged with other mod tables.
        public override void Init()
        {
            PluginManager pluginManager = Service.Get<PluginManager>();
            // With no PluginManager registered, Init returns before reading any constant, so
            // neither setting is applied.
            if (pluginManager == null)
            {
                return;
            }

            HockeyAppPlugin hockeyAppPlugin = pluginManager.GetPlugin<HockeyAppPlugin>();
            if (hockeyAppPlugin != null)
            {
                BaseItem disableLoggingConstant;
                // Logging is disabled only when the row exists and its BoolValue is true; a
                // missing row or a false value leaves reporting as it was.
                if ( TryGetItem(DISABLE_HOCKEYAPP_LOGGING_TAG, out disableLoggingConstant) &&
                    ((ConstantItem)disableLoggingConstant).BoolValue)
                {
                    hockeyAppPlugin.DisableLogErrorReporting();
                }

                BaseItem reportUniqueIdConstant;
                // Unlike the logging flag, ReportUniqueId is assigned the constant's value whether
                // true or false, and is left untouched only when the row is absent.
                if ( TryGetItem(REPORT_UNIQUE_ID_TO_HOCKEYAPP_TAG, out reportUniqueIdConstant) )
                {
                    hockeyAppPlugin.ReportUniqueId = ((ConstantItem)reportUniqueIdConstant).BoolValue;
                }
            }
        }
    }
}
