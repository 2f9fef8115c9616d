using System;
using System.IO;
using Xunit;

namespace TABService.Tests
{
    /// <summary>
    /// The modal runs from a config file alone. Both serve on the default port, so one class
    /// runs them one after the other.
    /// </summary>
    public class ModeTests
    {
        private static readonly String Example = Path.Combine(ServiceRun.Root, "example");

        /// <summary>
        /// TabLauncher opens the server's page with the tests and the port in its query; an
        /// unattended run needs an Alias but no Tests.
        /// </summary>
        [Theory]
        [InlineData("Tests", "pass1;fail1;fail2", 2, "?tests=pass1%3Bfail1%3Bfail2&port=8080\n")]
        [InlineData("Unattended", "true", 1, "?tests=&port=8080&unattended=true&alias=nightly\n")]
        public void TabLauncherRunsTheTestsOnTheServersPage(String key, String value, int failed, String query)
        {
            String config = ServiceRun.Config("ServerName", "http://localhost:8080/page.html", "PathToTarget", Example,
                key, value, "Alias", "nightly", "Browser", "chrome", "LogToConsole", "true");
            try
            {
                ServiceRun run = new ServiceRun("TabLauncher " + config);

                Assert.Equal(failed, run.Exit());
                Assert.Contains("Launch URL: http://localhost:8080/page.html" + query, run.Output);
            }
            finally
            {
                // TabLauncher mode leaves its browsers open.
                ServiceRun.KillBrowsers("localhost:8080/page.html");
            }
        }

        /// <summary>
        /// TabClient serves the config's target and launches nothing; one page done ends it.
        /// </summary>
        [Fact]
        public void TabClientServesUntilOnePageIsDone()
        {
            ServiceRun run = new ServiceRun("TabClient " + ServiceRun.Config("PathToTarget", Example, "LogToConsole", "true"));

            Assert.Contains("<title>TAB example test page</title>", ServiceRun.Get(8080, "/page.html").Item2);
            ServiceRun.Post(8080, "/done");

            Assert.Equal(0, run.Exit());
            Assert.Contains("0 tests run, 0 failed", run.Output);
        }
    }
}
