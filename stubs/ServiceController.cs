// Stands in for the Windows service control manager, which Mono does not implement on Linux.
// The services are the lines of services.txt in the tool's folder, each
// name<TAB>status<TAB>command line, the status a ServiceControllerStatus name.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    public class ServiceController
    {
        static readonly string ServicesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.txt");

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), FindService(ReadServices())[1]); }
        }

        public static ServiceController[] GetServices()
        {
            return ReadServices().Select(fields => new ServiceController { ServiceName = fields[0] }).ToArray();
        }

        public void Start()
        {
            WriteStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            WriteStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        // Each service as its name, status and command line; the stand-in for WMI reads them too.
        internal static string[][] ReadServices()
        {
            return File.ReadAllLines(ServicesFile).Select(line => line.Split(new[] { '\t' }, 3)).ToArray();
        }

        string[] FindService(string[][] services)
        {
            string[] fields = services.FirstOrDefault(service => service[0] == ServiceName);
            if (fields == null)
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName));
            }
            return fields;
        }

        void WriteStatus(ServiceControllerStatus status)
        {
            string[][] services = ReadServices();
            FindService(services)[1] = status.ToString();
            File.WriteAllLines(ServicesFile, services.Select(service => string.Join("\t", service)));
        }
    }
}
