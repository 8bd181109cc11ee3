/*
 * Column names of the VideoController table. Records are told apart by VideoControllerID alone,
 * not by name or description.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "VideoController".
    /// </summary>
    public static class VideoControllerKeys
    {
        public static readonly string[] FIELDS =
        {
            "VideoControllerID",
            "Name",
            "Description",
            "AdapterRAM"
        };

        public static readonly string[] KEYS =
        {
            "VideoControllerID"
        };
    }
}
