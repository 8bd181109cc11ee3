/*
 * A named text value that an asset carries in its KeyValuePairs.
 */
namespace dradaria.agent.framework.serverproxy
{
    public class T_KeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
