/*
 * Adds or updates a reverse proxy mapping in the Agent.config next to this console tool, with the
 * agent Windows service stopped during the edit. Main checks for elevation and finds the service
 * by matching each service's executable path, read through WMI, against this tool's folder. It
 * then stops that service, edits the XML and starts the service again. The service name found at
 * the start is the only state shared across these steps; it is also used by the error handler to
 * restart the service if anything throws after the stop.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Xml;
using System.Security.Principal;
using System.Management;
using System.Threading;

namespace WE.Agent.ConfigChanger
{
    class Program
    {

        static void Main(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.White;
            // Declared outside the try so the catch block can see whether a service was found, and
            // so whether a restart is needed.
            string AgentServiceName = null;

            try
            {
                // Environment.Exit ends the process at once, so neither the catch block nor the
                // final ReadKey runs on this path.
                if (!IsAdministrator())
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Please run as Administrator. Press any key to exit.");
                    Console.ReadKey();
                    System.Environment.Exit(1);
                }

                // Agent.config beside this tool, as an elevated start may set another working folder
                var agentConfigPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Agent.config");

                // find WE.Agent service that is run from this folder
                AgentServiceName = GetAgentServiceName();

                // An empty name means no service path matched this folder; nothing has been
                // stopped yet, so exiting here needs no restart.
                if (string.IsNullOrEmpty(AgentServiceName))
                {
                    string currentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Could not find WE.Agent running. You must run this tool from the same folder as the WE.Agent is running from.");
                    Console.WriteLine("You are running this tool from:");
                    Console.WriteLine(currentFolder);
                    Console.ReadKey();
                    System.Environment.Exit(1);
                }

                #region Add LES reverse proxy

                Console.WriteLine();

                // stop WE.agent service
                StopService(AgentServiceName);

                // Load throws on a missing file or malformed XML; the catch block then prints the
                // error and restarts the service.
                XmlDocument document = new XmlDocument();
                document.Load(agentConfigPath);
                if (document.DocumentElement != null)
                {
                    // A missing UrlMappings node is an error: nothing is changed and the service is
                    // started again.
                    var reverseProxyurlMappingXmlNode = document.DocumentElement.SelectSingleNode("/Configuration/Welfare/ReverseProxy/UrlMappings");
                    if (reverseProxyurlMappingXmlNode != null)
                    {
                        // The match is on the exact text of VirtualDirectoryName, so an existing
                        // mapping whose text differs at all does not match and a new mapping is
                        // added.
                        var LesXmlNode = reverseProxyurlMappingXmlNode.SelectSingleNode("Mapping[VirtualDirectoryName[text()='/LES/']]");
                        if (LesXmlNode == null)
                        {
                            XmlElement eMapping = document.CreateElement("Mapping");
                            // The empty Mapping is appended before the prompt, but nothing is
                            // saved until document.Save, so exiting on an invalid key leaves
                            // Agent.config untouched; the service is started again.
                            XmlNode mappingNode = reverseProxyurlMappingXmlNode.AppendChild(eMapping);
                            // These three elements are created now but appended only after the
                            // option is chosen. For f, ServiceBusUri becomes the first child of
                            // the Mapping, ahead of these three.
                            XmlElement eVirtualDirectoryName = document.CreateElement("VirtualDirectoryName");
                            XmlElement eTargetUrl = document.CreateElement("TargetUrl");
                            XmlElement eReturnReponseTimeoutS = document.CreateElement("ReturnReponseTimeoutS");

                            Console.WriteLine();
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine("     SELECT YOUR OPTION:");
                            Console.ForegroundColor = ConsoleColor.White;
                            Console.WriteLine("     Press [s] = Swedish customer");
                            Console.WriteLine("     Press [f] = Finnish customer");
                            Console.WriteLine();
                            var key = Console.ReadKey();
                            // Only s or f, in either case, gets past this check; any other key
                            // starts the service again and exits with code 1.
                            if (key.KeyChar.ToString() != null && key.KeyChar.ToString().ToUpper() != "F" && key.KeyChar.ToString().ToUpper() != "S")
                            {
                                Console.WriteLine();
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine("Invalid option:  " + key.KeyChar.ToString());
                                StartService(AgentServiceName);
                                Console.WriteLine("Press any key to exit and run again!");
                                Console.ReadLine();
                                Environment.Exit(1);
                            }

                            Console.WriteLine();
                            Console.WriteLine();
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            // The f option adds a ServiceBusUri child; the s option adds nothing
                            // beyond the three common elements.
                            if (key.KeyChar.ToString() != null && key.KeyChar.ToString().ToUpper() == "F")
                            {
                                Console.WriteLine("  [ Finnish customer selected ]");
                                XmlElement eServiceBusUri = document.CreateElement("ServiceBusUri");
                                eServiceBusUri.InnerText = "https://wsb.servicebus.example/wsb/";
                                mappingNode.AppendChild(eServiceBusUri);
                            }
                            else
                            {
                                Console.WriteLine("  [ Swedish customer selected ]");
                            }
                            Console.ForegroundColor = ConsoleColor.White;

                            eVirtualDirectoryName.InnerText = "/LES/";
                            eTargetUrl.InnerText = "http://127.0.0.1:23612/WE.Education.Integration.Host/";
                            eReturnReponseTimeoutS.InnerText = "7200";
                            mappingNode.AppendChild(eVirtualDirectoryName);
                            mappingNode.AppendChild(eTargetUrl); 
                            mappingNode.AppendChild(eReturnReponseTimeoutS); 

                            // add Welfare/ReverseProxy/BusResponseTimeoutSeconds if missing
                            if (document.DocumentElement != null)
                            {
                                // An existing BusResponseTimeoutSeconds keeps its value; only a
                                // missing one is added with the value below.
                                var busResponseTimeout = document.DocumentElement.SelectSingleNode("/Configuration/Welfare/ReverseProxy/BusResponseTimeoutSeconds");
                                if (busResponseTimeout == null)
                                {
                                    // ReverseProxy is the parent of the UrlMappings node already
                                    // found, so this lookup finds it on this path.
                                    XmlNode rp = document.DocumentElement.SelectSingleNode("/Configuration/Welfare/ReverseProxy");
                                    XmlElement eBusResponseTimeoutSeconds = document.CreateElement("BusResponseTimeoutSeconds");
                                    eBusResponseTimeoutSeconds.InnerText = "720";
                                    if (rp != null)
                                    {
                                        rp.AppendChild(eBusResponseTimeoutSeconds);
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine("Cannot find /Configuration/Welfare/ReverseProxy in " + agentConfigPath);
                            }

                            // Everything added above is written in this one save, after the option
                            // is validated.
                            document.Save(agentConfigPath);

                            Thread.Sleep(1000);
                        }
                        else
                        {
                            // When the mapping already exists, no option is asked for. Only a
                            // TargetUrl child with a different value is rewritten; ServiceBusUri
                            // and the other children are left as they are.
                            foreach (XmlNode AttributeNode in LesXmlNode.ChildNodes)
                            {
                                if (AttributeNode != null && (AttributeNode.Name == "TargetUrl" && AttributeNode.InnerText != "http://127.0.0.1:23612/WE.Education.Integration.Host/"))
                                {
                                    AttributeNode.InnerText = "http://127.0.0.1:23612/WE.Education.Integration.Host/";
                                    // The file is saved only when a value actually changed, so a
                                    // config that is already correct is not rewritten.
                                    document.Save(agentConfigPath);
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new XmlException("Cannot find /Configuration/Welfare/ReverseProxy/UrlMappings in " + agentConfigPath);
                    }
                }
                else
                {
                    Console.WriteLine("Cannot find " + agentConfigPath);
                }
                #endregion

                Console.WriteLine();
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Configuration is OK - Yay!");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("Starting WE.Agent, please hold those horses again...");
                Thread.Sleep(2000);

                Console.WriteLine();

                // Reached both after a new mapping is written and after an existing one is
                // checked, so the service stopped above is always started again on the success
                // path.
                StartService(AgentServiceName);

                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Reconfiguration is sucessfully completed!");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("Press any key to exit.");

                Thread.Sleep(3000);
            }
            catch (Exception e)
            {
                // This catch receives errors from stopping the service, loading, parsing and
                // saving; Environment.Exit calls inside the try never reach it.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(":( An error occured. Error messages and stack:");
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                // the service may have been stopped before the error
                if (!string.IsNullOrEmpty(AgentServiceName))
                {
                    StartService(AgentServiceName);
                }
            }
            // Keeps the console window open on both the success path and the error path.
            Console.ReadKey();
        }



        /// <summary>
        /// Checks the role of the current process token, so a non-elevated process started by an
        /// administrator account reports false.
        /// </summary>
        public static bool IsAdministrator()
        {
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent()))
                      .IsInRole(WindowsBuiltInRole.Administrator);
        }


        /// <summary>
        /// Matches a service to this tool by checking whether its executable path contains the
        /// tool's folder followed by a separator, ignoring case; the first match wins, so a service
        /// in a subfolder can be picked. Returns an empty string when none match.
        /// </summary>
        public static string GetAgentServiceName()
        {

            // Each listed service costs one WMI query below, until the first match ends the loop.
            ServiceController[] services = ServiceController.GetServices();
            string AgentServiceName = string.Empty;
            Console.WriteLine();

            Console.WriteLine("Locating WE.Agent service on this server, please hold your horses...");
            Console.WriteLine();
            int i = 0;
            foreach (ServiceController service in services)
            {
                // Prints one progress dot per service checked, with a line break after every 30.
                Console.Write(".");
                i++;
                if (i % 30 == 0)
                {
                    Console.WriteLine();
                }
                // Services whose names have three characters or fewer are never queried or
                // matched.
                if (service.ServiceName.Length > 3)
                {

                    string pathName = GetPathOfService(service.ServiceName);
                    string currentpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    // Example: with the tool in C:\Agent, the needle is "c:\agent\".
                    // "C:\Agent\Agent.exe" contains it, while "C:\AgentOld\a.exe" does not,
                    // because of the trailing separator. TrimEnd keeps a root folder such as "C:\"
                    // from gaining a second separator.
                    if (pathName != null && pathName.ToLower().Contains(currentpath.TrimEnd(Path.DirectorySeparatorChar).ToLower() + Path.DirectorySeparatorChar))
                    {
                        AgentServiceName = service.ServiceName;
                        Console.WriteLine();
                        Console.WriteLine();
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("Found WE.Agent service!");
                        Console.ForegroundColor = ConsoleColor.White;
                        break;
                    }

                }
            }
            Console.WriteLine();

            return AgentServiceName;
        }

        public static string GetPathOfService(string serviceName)
        {
            // Backslashes and single quotes are escaped because the name is placed inside a quoted
            // WQL string literal below.
            string escapedServiceName = serviceName == null ? null : serviceName.Replace("\\", "\\\\").Replace("'", "\\'");

            ManagementObjectSearcher search =
                new ManagementObjectSearcher(
                    new WqlObjectQuery(string.Format("SELECT PathName FROM Win32_Service WHERE Name = '{0}'", escapedServiceName)));

            // Returns the PathName of the first row; the query matches on the service name, and an
            // empty result falls through to null.
            foreach (ManagementObject svc in search.Get())
            {
                return svc.GetPropertyValue("PathName").ToString();
            }
            return null;
        }

        /// <summary>
        /// Acts only when the status is exactly Stopped; any other status, including pending ones,
        /// is reported as already running and left alone.
        /// </summary>
        public static void StartService(string ServiceName)
        {
            ServiceController service = new ServiceController();
            service.ServiceName = ServiceName;
            // Reading Status queries the service manager, outside the try below, so an error from
            // this read goes to the caller.
            Console.WriteLine("   {0} is {1}", service.ServiceName, service.Status.ToString());
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                Console.WriteLine("   Starting {0}...", service.ServiceName);
                try
                {
                    service.Start();
                    // WaitForStatus without a timeout blocks until the service reports Running.
                    service.WaitForStatus(ServiceControllerStatus.Running);
                    Console.WriteLine("   {0} is now {1}.", service.ServiceName, service.Status.ToString());
                }
                catch (InvalidOperationException e)
                {
                    // A failed start is printed and swallowed, so calling this from Main's catch
                    // block does not raise a second exception out of it.
                    Console.WriteLine("   Could not start {0}.", service.ServiceName);
                    Console.WriteLine(e.Message);
                }
            }
            else
            {
                Console.WriteLine("   {0} is already running.", service.ServiceName);
            }
        }


        /// <summary>
        /// Unlike StartService, a failed stop is rethrown, so Main never edits the config while the
        /// service may still be running.
        /// </summary>
        public static void StopService(string ServiceName)
        {
            ServiceController service = new ServiceController();
            service.ServiceName = ServiceName;
            Console.WriteLine("   {0} is {1}", service.ServiceName, service.Status.ToString());
            // Only a Running service is stopped; any other status, including pending ones, is
            // reported as already stopped.
            if (service.Status == ServiceControllerStatus.Running)
            {
                Console.WriteLine("   Stopping {0}...", service.ServiceName);
                try
                {
                    service.Stop();
                    // Waits with no timeout until the service reports Stopped, so the config edit
                    // begins only after the stop completes.
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                    Console.WriteLine("   {0} is now {1}.", service.ServiceName, service.Status.ToString());
                }
                catch (InvalidOperationException e)
                {
                    Console.WriteLine("   Could not stop {0}.", service.ServiceName);
                    Console.WriteLine(e.Message);
                    throw;
                }
            }
            else
            {
                Console.WriteLine("   {0} is already stopped.", service.ServiceName);
            }
        }





    }
}
