using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace WE.Agent.ConfigChanger.Tests
{
    public class ProgramTests : IDisposable
    {
        const string LesTargetUrl = "http://127.0.0.1:23612/WE.Education.Integration.Host/";

        static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;

        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(BuildFolder, "ConfigChanger.exe"), Path.Combine(folder, "ConfigChanger.exe"));
            File.Copy(Path.Combine(BuildFolder, "Agent.config"), Path.Combine(folder, "Agent.config"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Runs the tool in the folder under a pseudo-terminal, typing each key once the text
        // before it has appeared, and returns its exit code and output.
        int Run(string runAs, out string output, params string[] textThenKey)
        {
            var startInfo = new ProcessStartInfo("script", "-qec \"" + runAs + "mono ConfigChanger.exe\" /dev/null")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            startInfo.EnvironmentVariables["TERM"] = "xterm";
            var received = new StringBuilder();
            using (var process = Process.Start(startInfo))
            {
                process.OutputDataReceived += (sender, e) => { lock (received) received.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                for (int i = 0; i < textThenKey.Length; i += 2)
                {
                    var waited = Stopwatch.StartNew();
                    while (!received.ToString().Contains(textThenKey[i]) && waited.ElapsedMilliseconds < 20000 && !process.HasExited)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    process.StandardInput.Write(textThenKey[i + 1]);
                    process.StandardInput.Flush();
                }
                Assert.True(process.WaitForExit(30000), "the tool did not exit");
                process.WaitForExit();
                output = received.ToString();
                return process.ExitCode;
            }
        }

        void WriteService(string name, string commandLine)
        {
            File.WriteAllText(Path.Combine(folder, "services.txt"), name + "\tRunning\t" + commandLine + "\n");
        }

        static string Children(XElement mapping)
        {
            return string.Join("|", mapping.Elements().Select(child => child.Name + "=" + child.Value));
        }

        [Fact]
        public void SwedishFirstRunAppendsLesMappingAndRestartsService()
        {
            WriteService("WE.Agent 'O\\Neil'", "\"" + folder + "/WE.Agent.exe\" -service");

            string output;
            int exitCode = Run("", out output, "Finnish customer", "s", "Press any key to exit.", "x");

            Assert.Equal(0, exitCode);
            Assert.Contains("Stopping WE.Agent 'O\\Neil'...", output);
            Assert.Contains("WE.Agent 'O\\Neil' is now Running.", output);
            Assert.Equal("Running", File.ReadAllText(Path.Combine(folder, "services.txt")).Split('\t')[1]);
            var reverseProxy = XDocument.Load(Path.Combine(folder, "Agent.config")).Root.Element("Welfare").Element("ReverseProxy");
            var mappings = reverseProxy.Element("UrlMappings").Elements().ToList();
            Assert.Equal(2, mappings.Count);
            Assert.Equal("VirtualDirectoryName=/Reports/|TargetUrl=http://localhost:8080/Reports/", Children(mappings[0]));
            Assert.Equal("VirtualDirectoryName=/LES/|TargetUrl=" + LesTargetUrl + "|ReturnReponseTimeoutS=7200", Children(mappings[1]));
            Assert.Equal("720", reverseProxy.Element("BusResponseTimeoutSeconds").Value);
        }
    }
}
