using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace v2c.Tests
{
    // Each test starts v2c.exe as its own process, as a browser does, under Xvfb (DISPLAY),
    // and answers its dialogs with xdotool. The tests of this one class run one at a time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Serving exactly this version lets the handler check pass, so the run goes on to the
        /// commands.
        /// </summary>
        static readonly string OutputDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string ProgramVersion = FileVersionInfo.GetVersionInfo(Path.Combine(OutputDir, "v2c.exe")).ProductVersion;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder here.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "v2c-tests-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> helpers = new List<Process>();
        int port;

        public ProgramTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            foreach (var helper in helpers)
            {
                if (!helper.HasExited)
                    helper.Kill();
                // Waiting after Kill makes sure each helper, including the vconf copy that runs
                // from temp, is gone before the folder is deleted.
                helper.WaitForExit();
            }
            Directory.Delete(temp, true);
        }

        // Helpers stay alive until the test ends: IsDupExec reads the names of all processes after its dialog.
        Process StartHelper(string file, string arguments)
        {
            var helper = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            helpers.Add(helper);
            return helper;
        }

        void Serve(string version)
        {
            // Binding port 0 lets the system pick a free port, which is then released for the
            // stub.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Reading the stub's first line waits until its listener has started, so v2c never
            // calls before the port is served.
            StartHelper("mono", Path.Combine(OutputDir, "ConfService.exe") + " " + port + " " + version).StandardOutput.ReadLine();
        }

        // Clicks the given buttons in turn; the list holds each button once its dialog was found.
        List<string> Answer(params string[] buttons)
        {
            var answered = new List<string>();
            // For each button, the search waits for a window named exactly that text, prints its
            // name (what lands in the list), then clicks inside it.
            var chain = string.Concat(buttons.Select(b => "search --sync --name ^" + b + "$ getwindowname %1 sleep 0.4 mousemove --window %1 10 8 click 1 sleep 1 "));
            // stdbuf makes xdotool flush each line, so the names arrive as the clicks happen and
            // not only when it exits.
            var xdotool = StartHelper("stdbuf", "-oL xdotool " + chain + "sleep 60");
            // The handler runs on another thread while the test reads the list; a null line marks
            // the end of output.
            xdotool.OutputDataReceived += (s, e) => { if (e.Data != null) lock (answered) answered.Add(e.Data); };
            xdotool.BeginOutputReadLine();
            return answered;
        }

        string Link(string userKey, string confNo, string subject, string aport)
        {
            return "v2c:server=localhost:" + port + "&userkey=" + userKey + "&key=k1&confno=" + confNo + "&confkey=ck1&roomtype=1&port=8080&ssl=0&subject=" + subject + "&reserved=0&aport=" + aport;
        }

        // Runs v2c.exe from the output folder and returns the commands it sent to the conference client.
        List<XElement> Run(string link, string home = null)
        {
            var info = new ProcessStartInfo("mono", link == null ? "v2c.exe" : "v2c.exe \"" + link + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = OutputDir
            };
            // MONO_IOMAP=all lets Mono match paths regardless of case and backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Event log entries become files under temp/events, which the tests read or expect to
            // be absent.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(temp, "events");
            if (home != null)
            {
                // Registry and browser files then go under the given home, never the real user's.
                info.EnvironmentVariables["HOME"] = home;
                info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
                info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            }
            using (var program = Process.Start(info))
            {
                // Reading before waiting keeps a full output pipe from blocking v2c and stalling
                // WaitForExit.
                var output = program.StandardOutput.ReadToEndAsync();
                if (!program.WaitForExit(60000))
                {
                    program.Kill();
                    Assert.Fail("v2c.exe did not exit: a dialog was left open");
                }
                // Only lines starting with <iq> count as commands, and each must be one complete
                // XML element.
                return output.Result.Split('\n').Where(l => l.StartsWith("<iq>")).Select(XElement.Parse).ToList();
            }
        }

        static string Param(XElement command, string name)
        {
            return command.Descendants().Single(e => (string)e.Attribute("name") == name).Value;
        }

        static string Type(XElement command)
        {
            return (string)command.Elements().Single().Attribute("type");
        }

        [Fact]
        public void LaunchSendsSetparamWithTheLinksValuesThenConnect()
        {
            Serve(ProgramVersion);
            // Each row holds userkey, confno, the subject as linked, the subject expected decoded,
            // aport as linked and the TunnelPort expected ("443/" gives "443").
            foreach (var link in new[] { new[] { "alice", "42", "Weekly%20Review", "Weekly Review", "443/", "443" },
                                         new[] { "bob", "7", "Q%264%20Plan", "Q&4 Plan", "8443", "8443" } })
            {
                var sent = Run(Link(link[0], link[1], link[2], link[4]));

                Assert.Equal(new[] { "setparam", "Connect" }, sent.Select(Type));
                Assert.Equal(link[0], Param(sent[0], "Account"));
                Assert.Equal(link[1], Param(sent[0], "ConfID"));
                Assert.Equal(link[3], Param(sent[0], "DisplayName"));
                Assert.Equal(link[5], Param(sent[0], "TunnelPort"));
            }
        }

        [Fact]
        public void OutdatedHandlerShowsTheUpdateMessageAndSendsNothing()
        {
            Serve("0.9.0.0");
            var answered = Answer("OK", "OK");

            Assert.Empty(Run(Link("alice", "42", "Review", "443/")));
            Assert.NotEmpty(answered);
        }

        [Fact]
        public void RunningClientIsKeptOnNoAndEndedOnYes()
        {
            Serve(ProgramVersion);
            var vconf = Path.Combine(temp, "vconf");
            // Under this name the copy of sleep stands for a running client, and 300 seconds
            // outlasts the test.
            File.Copy("/bin/sleep", vconf);
            var client = StartHelper(vconf, "300");

            var answered = Answer("No", "OK");
            Assert.Empty(Run(Link("alice", "42", "Review", "443/")));
            Assert.Equal(new[] { "No", "OK" }, answered);
            Assert.False(client.HasExited);

            answered = Answer("Yes");
            Assert.Equal(new[] { "setparam", "Connect" }, Run(Link("alice", "42", "Review", "443/")).Select(Type));
            Assert.Equal(new[] { "Yes" }, answered);
            Assert.True(client.WaitForExit(5000));
        }

        [Fact]
        public void BadLinkShowsParameterMissingAndLogsIt()
        {
            Serve(ProgramVersion);
            var answered = Answer("OK");

            Assert.Empty(Run("v2c:server=localhost:" + port + "&userkey=alice"));
            Assert.Equal(new[] { "OK" }, answered);
            Assert.Contains(Directory.GetFiles(Path.Combine(temp, "events", "v2c"), "*.log", SearchOption.AllDirectories).SelectMany(File.ReadAllLines),
                            line => line.StartsWith("param"));
        }

        [Fact]
        public void FirstRunRegistersTheProtocolAndLetsTheBrowsersOpenIt()
        {
            var home = Path.Combine(temp, "home");
            var chrome = Path.Combine(home, ".local/share/Google/Chrome/User Data/Local State");
            var firefox = Path.Combine(home, ".config/Mozilla/Firefox/Profiles/x1.default/handlers.json");
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            Directory.CreateDirectory(Path.GetDirectoryName(firefox));
            File.WriteAllText(chrome, "{\"profile\":{\"name\":\"a\"},\"protocol_handler\":{\"excluded_schemes\":{\"mailto\":true}}}");
            File.WriteAllText(firefox, "{\"schemes\":{\"mailto\":{\"action\":2}}}");
            var answered = Answer("OK");

            Assert.Empty(Run(null, home));

            Assert.Equal(new[] { "OK" }, answered);
            var excluded = JObject.Parse(File.ReadAllText(chrome))["protocol_handler"]["excluded_schemes"];
            // False means Chrome does not exclude the scheme; the existing mailto entry must
            // survive.
            Assert.False((bool)excluded["v2c"]);
            Assert.True((bool)excluded["mailto"]);
            var schemes = JObject.Parse(File.ReadAllText(firefox))["schemes"];
            // Action 4 tells Firefox to use the system handler.
            Assert.Equal(4, (int)schemes["v2c"]["action"]);
            Assert.Equal(2, (int)schemes["mailto"]["action"]);
            var classes = Path.Combine(home, ".mono/registry/CurrentUser/software/classes/v2c");
            Assert.Contains(XElement.Load(Path.Combine(classes, "values.xml")).Elements(), value => (string)value.Attribute("name") == "URL Protocol");
            // The default value of the open command holds the quoted program path followed by the
            // quoted link.
            Assert.Equal("\"" + Path.Combine(OutputDir, "v2c.exe") + "\" \"%1\"",
                         XElement.Load(Path.Combine(classes, "shell/open/command/values.xml")).Elements().Single(value => (string)value.Attribute("name") == "").Value);

            // With no profile folder ending in .default the setup still ends without an error to log.
            var release = Path.Combine(temp, "release");
            Directory.CreateDirectory(Path.Combine(release, ".config/Mozilla/Firefox/Profiles/x2.default-release"));
            Answer("OK");
            Run(null, release);
            // The first run shared this folder, so both runs logged nothing.
            Assert.False(Directory.Exists(Path.Combine(temp, "events")));
        }
    }
}
