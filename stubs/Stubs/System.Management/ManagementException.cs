// Stand-in for System.Management.ManagementException: an error the WMI host answered
// ("Invalid class ", "Invalid namespace ", "Invalid query ", "Not found ", ...).
namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
