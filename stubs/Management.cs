// Stands in for WMI, which Mono does not implement on Linux. Win32_Service rows are the lines
// of services.txt in the tool's folder, as the stand-in for the service control manager reads
// them; a row's PathName is the line's command line.
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class WqlObjectQuery
    {
        internal readonly string QueryString;

        public WqlObjectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementObjectSearcher
    {
        readonly WqlObjectQuery query;

        public ManagementObjectSearcher(WqlObjectQuery query)
        {
            this.query = query;
        }

        // The services named by the query's WHERE Name = '…', its WQL escapes (\\ and \') undone.
        public ManagementObject[] Get()
        {
            string literal = Regex.Match(query.QueryString, @"WHERE Name = '((?:[^'\\]|\\.)*)'").Groups[1].Value;
            string name = Regex.Replace(literal, @"\\(.)", "$1");
            return ServiceController.ReadServices().Where(fields => fields[0] == name).Select(fields => new ManagementObject(fields[2])).ToArray();
        }
    }

    public class ManagementObject
    {
        readonly string pathName;

        internal ManagementObject(string pathName)
        {
            this.pathName = pathName;
        }

        public object GetPropertyValue(string propertyName)
        {
            return propertyName == "PathName" ? pathName : null;
        }
    }
}
