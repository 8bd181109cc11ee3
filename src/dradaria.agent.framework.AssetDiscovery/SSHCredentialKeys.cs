namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Login_Info".
    /// </summary>
    public static class SSHCredentialKeys
    {
        public static readonly string[] FIELDS =
        {
            "UserName",
            "Password"
        };

        public static readonly string[] KEYS =
        {
            "UserName"
        };
    }
}
