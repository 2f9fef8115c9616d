using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace TABService.Tests
{
    /// <summary>
    /// One run of TabService.exe under Mono, as a user starts it: from its output folder, with
    /// stubs/ first on PATH and a netsh state of its own. Main keeps static state, so each run is
    /// a process.
    /// </summary>
    public sealed class ServiceRun
    {
        /// <summary>The exit status of a run with bad input (-1; only the low byte is kept here).</summary>
        public const int InvalidInput = -1 & 0xFF;
        /// <summary>The exit status of a timed-out run (8888; only the low byte is kept here).</summary>
        public const int TimedOut = 8888 & 0xFF;

        /// <summary>The checkout's top folder.</summary>
        public static readonly String Root = FindRoot();
        /// <summary>
        /// The program's output folder, where a run starts: the tests' own is bin/&lt;configuration&gt;/net48,
        /// and the program's is the same under src.
        /// </summary>
        public static readonly String Folder = Path.Combine(Root, "src", "bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");

        private readonly Process process = new Process();
        private readonly StringBuilder output = new StringBuilder();

        /// <summary>
        /// Starts TabService.exe with the arguments; netshState is the stub's file (a new one
        /// when null, so setup is not done yet).
        /// </summary>
        public ServiceRun(String arguments, String netshState = null)
        {
            ProcessStartInfo startInfo = process.StartInfo;
            startInfo.FileName = "mono";
            startInfo.Arguments = "TabService.exe " + arguments;
            startInfo.WorkingDirectory = Folder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            startInfo.EnvironmentVariables["NETSH_STATE"] = netshState ?? Path.GetTempFileName();
            process.OutputDataReceived += (sender, line) => Collect(line.Data);
            process.ErrorDataReceived += (sender, line) => Collect(line.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>What the run printed so far, stdout and stderr.</summary>
        public String Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// Waits for the run to end and returns its exit status.
        /// </summary>
        public int Exit(int seconds = 60)
        {
            Assert.True(process.WaitForExit(seconds * 1000), "Still running after " + seconds + " s:\n" + Output);
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// A GET from the service on the port, waiting for it to listen; returns the status and
        /// the body.
        /// </summary>
        public static Tuple<HttpStatusCode, String> Get(int port, String path)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                        return Tuple.Create(HttpStatusCode.OK, client.DownloadString("http://localhost:" + port + path));
                }
                catch (WebException error) when (error.Response != null)
                {
                    return Tuple.Create(((HttpWebResponse)error.Response).StatusCode, "");
                }
                catch (WebException) when (attempt < 100)
                {
                    // Not listening yet: setup may still run.
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// An empty POST to the service, as a test page makes it.
        /// </summary>
        public static void Post(int port, String pathAndQuery)
        {
            using (WebClient client = new WebClient())
                client.UploadString("http://localhost:" + port + pathAndQuery, "");
        }

        /// <summary>
        /// A new config file whose appSettings hold the given key, value pairs.
        /// </summary>
        public static String Config(params String[] keysAndValues)
        {
            StringBuilder settings = new StringBuilder("<configuration><appSettings>");
            for (int i = 0; i < keysAndValues.Length; i += 2)
                settings.Append("<add key=\"" + keysAndValues[i] + "\" value=\"" + keysAndValues[i + 1] + "\" />");
            String file = Path.GetTempFileName();
            File.WriteAllText(file, settings.Append("</appSettings></configuration>").ToString());
            return file;
        }

        /// <summary>
        /// Kills the browsers (chromium and firefox-esr, behind the stubs) opened at a URL that
        /// holds the text; true when there were any.
        /// </summary>
        public static bool KillBrowsers(String urlText)
        {
            Process pkill = Process.Start(new ProcessStartInfo("pkill", "-f \"lib/(chromium|firefox-esr)/.*" + urlText + "\"") { UseShellExecute = false });
            pkill.WaitForExit();
            return pkill.ExitCode == 0;
        }

        private void Collect(String line)
        {
            if (line != null)
            {
                lock (output)
                    output.AppendLine(line);
            }
        }

        private static String FindRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                folder = folder.Parent;
            return folder.FullName;
        }
    }
}
