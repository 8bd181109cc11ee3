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
            string text = path ?? string.Empty;
            if (text.StartsWith(@"\\"))
            {
                int end = text.IndexOf('\\', 2);
                Server = end < 0 ? text.Substring(2) : text.Substring(2, end - 2);
                text = end < 0 ? string.Empty : text.Substring(end + 1);
            }
            if (text.IndexOf('\\') >= 0)
            {
                NamespacePath = text;
            }
            else
            {
                ClassName = text;
            }
        }

        public string Server { get; private set; }

        public string NamespacePath { get; private set; }

        public string ClassName { get; private set; }
    }
}
