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

        /// <summary>
        /// -access=grant runs giveaccess.exe only from the folder it has just made and filled, not
        /// from one that was already there.
        /// </summary>
        [Fact]
        public void GrantAccessDoesNotUseAFolderThatWasAlreadyThere()
        {
            // Windows' fixed folder; here the same name stands in the output folder.
            String folder = Path.Combine(ServiceRun.Folder, @"c:\tab_pkmacc");
            Directory.CreateDirectory(folder);
            try
            {
                ServiceRun run = new ServiceRun("-port=8112 -access=grant -username=tester -password=secret -idomain=sites.example");
                ServiceRun.Get(8112, "/settings");
                ServiceRun.Post(8112, "/done");

                Assert.Equal(0, run.Exit());
                String output = run.Output;
                int copied = output.IndexOf("Executable files copied to: ");
                int request = output.IndexOf("Access request: ");
                Assert.True(request < 0 || (copied >= 0 && copied < request), output);
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
