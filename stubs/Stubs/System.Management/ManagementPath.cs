// Stand-in for System.Management.ManagementPath: "\\server\namespace" or a class name alone; no server means
// this machine (".").
namespace System.Management
{
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Server = ".";
            NamespacePath = string.Empty;
            ClassName = string.Empty;
            if (path.StartsWith(@"\\"))
            {
                int end = path.IndexOf('\\', 2);
                Server = path.Substring(2, end - 2);
                // A trailing ":Class" stays in NamespacePath here, whereas System.Management
                // splits it into ClassName.
                NamespacePath = path.Substring(end + 1);
            }
            else
            {
                ClassName = path;
            }
        }

        public string Server { get; private set; }

        public string NamespacePath { get; private set; }

        public string ClassName { get; private set; }
    }
}
