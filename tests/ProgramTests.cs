using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace WE.Agent.ConfigChanger.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Expected TargetUrl of the /LES/ mapping after a run that writes it; both the first-run
        /// and rerun tests compare against it.
        /// </summary>
        const string LesTargetUrl = "http://127.0.0.1:23612/WE.Education.Integration.Host/";

        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string configPath;
        readonly string servicesPath;

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            configPath = Path.Combine(folder, "Agent.config");
            servicesPath = Path.Combine(folder, "services.txt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigChanger.exe"), Path.Combine(folder, "ConfigChanger.exe"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agent.config"), configPath);
            // Default single row: name WE.Agent, Running, and a quoted command line pointing into
            // the folder, which the not-found test shows is needed for the service to be matched.
            File.WriteAllText(servicesPath, "WE.Agent\tRunning\t\"" + folder + "/WE.Agent.exe\"\n");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Runs the tool in the folder under a pseudo-terminal, typing each key once the text
        // before it has appeared, and returns its exit code and output.
        int Run(string runAs, out string output, params string[] textThenKey)
        {
            // script -qec runs the command in a pseudo-terminal and returns the child's exit code;
            // runAs is a shell prefix such as "cd / && " or a setpriv call placed before mono.
            var startInfo = new ProcessStartInfo("script", "-qec \"" + runAs + "mono " + Path.Combine(folder, "ConfigChanger.exe") + "\" /dev/null")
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
                // The handler runs on another thread while the loop below reads the buffer, hence
                // the lock on both sides.
                process.OutputDataReceived += (sender, e) => { lock (received) received.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // Arguments come in pairs, text then key; for example "Finnish customer", "s",
                // "Press any key to exit.", "x" types s at the menu and x at the end.
                for (int i = 0; i < textThenKey.Length; i += 2)
                {
                    var waited = Stopwatch.StartNew();
                    // Waits at most 20 s or until exit, then types the key anyway, so a missing
                    // prompt fails an output assertion rather than hanging.
                    while (!process.HasExited && waited.ElapsedMilliseconds < 20000)
                    {
                        lock (received)
                        {
                            if (received.ToString().Contains(textThenKey[i])) break;
                        }
                        Thread.Sleep(100);
                    }
                    process.StandardInput.Write(textThenKey[i + 1]);
                    process.StandardInput.Flush();
                }
                Assert.True(process.WaitForExit(30000), "the tool did not exit");
                // After the timed wait succeeds, the parameterless wait also lets the asynchronous
                // output reading finish, so the last lines are captured.
                process.WaitForExit();
                lock (received) output = received.ToString();
                return process.ExitCode;
            }
        }

        [Theory]
        [InlineData("s", "")]
        [InlineData("f", "<ServiceBusUri>https://wsb.servicebus.example/wsb/</ServiceBusUri>")]
        public void FirstRunAppendsLesMappingAndRestartsService(string key, string serviceBusUri)
        {
            File.WriteAllText(servicesPath, "WE.Agent 'O\\Neil'\tRunning\t\"" + folder + "/WE.Agent.exe\" -service\n");

            string output;
            int exitCode = Run("", out output, "Finnish customer", key, "Press any key to exit.", "x");

            Assert.Equal(0, exitCode);
            Assert.Contains("Stopping WE.Agent 'O\\Neil'...", output);
            Assert.Contains("WE.Agent 'O\\Neil' is now Running.", output);
            Assert.Equal("Running", File.ReadAllText(servicesPath).Split('\t')[1]);
            var reverseProxy = XDocument.Load(configPath).Root.Element("Welfare").Element("ReverseProxy");
            // DisableFormatting makes each mapping a single string without indentation, so it
            // compares exactly.
            var mappings = reverseProxy.Element("UrlMappings").Elements().Select(mapping => mapping.ToString(SaveOptions.DisableFormatting)).ToList();
            Assert.Equal(new[]
            {
                "<Mapping><VirtualDirectoryName>/Reports/</VirtualDirectoryName><TargetUrl>http://localhost:8080/Reports/</TargetUrl></Mapping>",
                "<Mapping>" + serviceBusUri + "<VirtualDirectoryName>/LES/</VirtualDirectoryName><TargetUrl>" + LesTargetUrl + "</TargetUrl><ReturnReponseTimeoutS>7200</ReturnReponseTimeoutS></Mapping>",
            }, mappings);
            // The first run sets 720; the rerun test shows an existing value such as 60 is kept.
            Assert.Equal("720", reverseProxy.Element("BusResponseTimeoutSeconds").Value);
        }

        [Fact]
        public void OtherKeyIsRefusedWithConfigUnchanged()
        {
            byte[] config = File.ReadAllBytes(configPath);

            string output;
            // After an invalid key the tool prints "run again!" and waits; the carriage return
            // ends it with exit code 1.
            int exitCode = Run("", out output, "Finnish customer", "x", "run again!", "\r");

            Assert.Equal(1, exitCode);
            Assert.Contains("Invalid option:  x", output);
            // A byte-for-byte comparison shows the config was not even rewritten.
            Assert.Equal(config, File.ReadAllBytes(configPath));
            Assert.Equal("Running", File.ReadAllText(servicesPath).Split('\t')[1]);
        }

        [Fact]
        public void RerunFromAnotherFolderCorrectsTargetUrlOnly()
        {
            // A config that already has a /LES/ mapping makes the tool skip the menu and only
            // correct its TargetUrl.
            File.WriteAllText(configPath, "<Configuration><Welfare><ReverseProxy><UrlMappings><Mapping><VirtualDirectoryName>/LES/</VirtualDirectoryName>"
                + "<TargetUrl>http://localhost:1/old/</TargetUrl></Mapping></UrlMappings><BusResponseTimeoutSeconds>60</BusResponseTimeoutSeconds></ReverseProxy></Welfare></Configuration>");

            string output;
            // Changing to / shows the tool finds its config from its own folder, not the working
            // directory.
            Run("cd / && ", out output, "Press any key to exit.", "x");

            Assert.DoesNotContain("SELECT YOUR OPTION", output);
            var reverseProxy = XDocument.Load(configPath).Root.Element("Welfare").Element("ReverseProxy");
            Assert.Equal(LesTargetUrl, reverseProxy.Element("UrlMappings").Elements().Single().Element("TargetUrl").Value);
            Assert.Equal("60", reverseProxy.Element("BusResponseTimeoutSeconds").Value);
        }

        [Fact]
        public void ServiceOutsideFolderOrWithShortNameIsNotFound()
        {
            // One row has the right name but an exe elsewhere, the other the right path but a
            // different name; neither may match.
            File.WriteAllText(servicesPath, "WE.Agent\tRunning\t/opt/elsewhere/WE.Agent.exe\nAgt\tRunning\t" + folder + "/WE.Agent.exe\n");
            byte[] config = File.ReadAllBytes(configPath);

            string output;
            int exitCode = Run("", out output, "You are running this tool from:", "x");

            Assert.Equal(1, exitCode);
            Assert.Contains("Could not find WE.Agent running.", output);
            Assert.Contains(folder, output);
            Assert.Equal(config, File.ReadAllBytes(configPath));
        }

        [Fact]
        public void UnprivilegedUserIsRefused()
        {
            string output;
            // Drops to uid and gid 65534 with no supplementary groups before starting mono.
            int exitCode = Run("setpriv --reuid=65534 --regid=65534 --clear-groups ", out output, "Press any key to exit.", "x");

            Assert.Equal(1, exitCode);
            Assert.Contains("Please run as Administrator", output);
        }

        [Fact]
        public void ConfigErrorsAreReported()
        {
            // ReverseProxy without UrlMappings: the error must name the missing path and the file,
            // and the service must stay Running.
            File.WriteAllText(configPath, "<Configuration><Welfare><ReverseProxy /></Welfare></Configuration>");

            string output;
            Run("", out output, ":( An error occured", "x");

            Assert.Contains("Cannot find /Configuration/Welfare/ReverseProxy/UrlMappings in " + configPath, output);
            Assert.DoesNotContain("Configuration is OK", output);
            Assert.Equal("Running", File.ReadAllText(servicesPath).Split('\t')[1]);

            // Second case: no config file at all.
            File.Delete(configPath);
            Run("", out output, ":( An error occured", "x");

            Assert.Contains(":( An error occured", output);
            Assert.Contains("Could not find file", output);
            Assert.Contains(configPath, output);
            Assert.Equal("Running", File.ReadAllText(servicesPath).Split('\t')[1]);
        }
    }
}
