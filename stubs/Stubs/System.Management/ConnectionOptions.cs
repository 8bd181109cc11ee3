// Stand-in for System.Management.ConnectionOptions: the user and password a ManagementScope sends to the host.
namespace System.Management
{
    public class ConnectionOptions
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
