/*
 * Plain holder for an Apple machine's OS name, version and description.
 */
namespace dradaria.agent.module.asset
{
    class AppleMACInfo
    {
        public string osName;
        public string version;
        public string otherDesc;
    }
}
