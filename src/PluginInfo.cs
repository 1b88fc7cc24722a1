/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace telvedex.Airport_Remixed;

public static class PluginInfo
{
    public const string PLUGIN_GUID = "telvedex.Airport_Remixed";
    public const string PLUGIN_NAME = "Airport Remixed";
    public const string PLUGIN_VERSION = "3.0.0";
}
