using Xunit;

namespace TABService.Tests
{
    /// <summary>
    /// Browsers launched at the example page, through the stand-ins in stubs/.
    /// </summary>
    public class BrowserTests
    {
        /// <summary>
        /// Chrome and Firefox each open the first URL, whole, run the page's two tests and are
        /// closed at the end.
        /// </summary>
        [Fact]
        public void ChromeAndFirefoxRunThePageAndClose()
        {
            string url = "http://localhost:8109/page.html?run=1";
            ServiceRun run = new ServiceRun("-port=8109 -addtargetdir=" + ServiceRun.Root + "/example -browser=chrome,firefox -firsturl=" + url + " -closeonexit=true");

            Assert.Equal(2, run.Exit());
            Assert.Contains("Launched Chrome at " + url + "\n", run.Output);
            Assert.Contains("Launched FireFox at " + url + "\n", run.Output);
            Assert.Contains("4 tests run, 2 failed", run.Output);
            Assert.False(ServiceRun.KillBrowsers("localhost:8109"), "A browser was left running");
        }
    }
}
