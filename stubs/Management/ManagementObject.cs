// Stand-in for System.Management's ManagementObject (WMI), which Mono does not implement.
// It answers Win32_Service paths only: a service's PathName is <name>.exe in the running program's folder.
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly string path;
        private string serviceName;

        public ManagementObject(string path)
        {
            this.path = path;
        }

        public void Get()
        {
            var match = Regex.Match(path, @"^Win32_Service\.Name='(.+)'$");
            if (!match.Success)
            {
                throw new NotSupportedException("Only Win32_Service paths are known: " + path);
            }
            serviceName = match.Groups[1].Value;
        }

        public object this[string propertyName]
        {
            get
            {
                if (serviceName == null || propertyName != "PathName")
                {
                    return null;
                }
                // Real WMI reports the installed path; this stub builds it here.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, serviceName + ".exe");
            }
        }

        public void Dispose()
        {
        }
    }
}
