// Stand-in for System.Management.ObjectGetOptions (callers pass null: no options are used).
namespace System.Management
{
    public class ObjectGetOptions
    {
    }
}
