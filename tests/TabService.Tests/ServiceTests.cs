using System;
using System.IO;
using System.Net;
using Xunit;

namespace TABService.Tests
{
    /// <summary>
    /// The service that the test pages talk to: files, settings, results and the end of the run.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Serves the target's files and the settings, counts the posted results and exits with
        /// the number of failures once the page is done.
        /// </summary>
        [Fact]
        public void RunServesPagesAndExitsWithFailedCount()
        {
            String example = Path.Combine(ServiceRun.Root, "example");
            ServiceRun run = new ServiceRun("-port=8100 -addtargetdir=" + example + " -psproductname=Office -verbose=true");

            Tuple<HttpStatusCode, String> page = ServiceRun.Get(8100, "/page.html");
            Assert.Equal(File.ReadAllText(Path.Combine(example, "page.html")), page.Item2);
            Assert.Equal(HttpStatusCode.NotFound, ServiceRun.Get(8100, "/missing.html").Item1);
            Assert.Contains("\"PSProductName\":\"Office\"", ServiceRun.Get(8100, "/settings").Item2);
            ServiceRun.Post(8100, "/result?name=first&passed=true");
            ServiceRun.Post(8100, "/result?name=second&passed=true");
            ServiceRun.Post(8100, "/result?name=third&passed=false");
            ServiceRun.Post(8100, "/done");

            Assert.Equal(1, run.Exit());
            Assert.Contains("Passed: first", run.Output);
            Assert.Contains("Failed: third", run.Output);
            Assert.Contains("3 tests run, 1 failed", run.Output);
        }

        /// <summary>
        /// With no page done, the timeout ends the run with 8888.
        /// </summary>
        [Fact]
        public void TimeoutEndsRunWith8888()
        {
            ServiceRun run = new ServiceRun("-port=8103 -timeoutinminutes=1");

            Assert.Equal(ServiceRun.TimedOut, run.Exit(90));
            Assert.Contains("timeout, exit Tab service and kill browsers", run.Output);
        }
    }
}
