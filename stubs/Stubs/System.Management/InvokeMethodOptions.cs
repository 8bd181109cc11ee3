// Stand-in for System.Management.InvokeMethodOptions (callers pass null: no options are used).
namespace System.Management
{
    public class InvokeMethodOptions
    {
    }
}
