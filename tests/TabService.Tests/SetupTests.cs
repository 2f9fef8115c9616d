using System;
using System.IO;
using Xunit;

namespace TABService.Tests
{
    /// <summary>
    /// The one-time setup: URL reservations through netsh, and the relaunch that makes them.
    /// </summary>
    public class SetupTests
    {
        /// <summary>
        /// "setup port" reserves http on the port and https on the next two.
        /// </summary>
        [Fact]
        public void SetupReservesThePrefixes()
        {
            String state = Path.GetTempFileName();
            ServiceRun run = new ServiceRun("setup 8092", state);

            Assert.Equal(0, run.Exit());
            String reserved = File.ReadAllText(state);
            Assert.Contains("urlacl http://localhost:8092/ user=Everyone", reserved);
            Assert.Contains("urlacl https://localhost:8093/ user=Everyone", reserved);
            Assert.Contains("urlacl https://localhost:8094/ user=Everyone", reserved);
        }

        /// <summary>
        /// A run without setup relaunches itself for it and then serves; the next run finds it done.
        /// </summary>
        [Fact]
        public void RunRelaunchesSetupOnlyWhenMissing()
        {
            String state = Path.GetTempFileName();
            for (int runs = 1; runs <= 2; runs++)
            {
                ServiceRun run = new ServiceRun("-port=8106", state);
                ServiceRun.Get(8106, "/settings");
                ServiceRun.Post(8106, "/done");

                Assert.Equal(0, run.Exit());
                Assert.Equal(runs == 1, run.Output.Contains("Running setup"));
            }
            Assert.Contains("urlacl https://localhost:8108/", File.ReadAllText(state));
        }
    }
}
