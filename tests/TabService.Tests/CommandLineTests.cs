using Xunit;

namespace TABService.Tests
{
    /// <summary>
    /// Input that Program refuses: the run ends with -1 and the reason, before any setup or serving.
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>
        /// A bad value on the command line, in a config file or for a modal run exits -1 with the
        /// reason and the usage on stderr.
        /// </summary>
        [Theory]
        [InlineData("-port=abc", "Invalid value for 'port' specified: abc")]
        [InlineData("-verbose=maybe", "Invalid value for 'verbose' specified: maybe")]
        [InlineData("-browser=chrome,opera", "Could not handle browser with name: opera")]
        [InlineData("TabLauncher -x", "Command line parameters are no longer valid")]
        public void BadCommandLineValueExitsWithUsage(string arguments, string reason)
        {
            ServiceRun run = new ServiceRun(arguments);

            Assert.Equal(ServiceRun.InvalidInput, run.Exit());
            Assert.Contains(reason, run.Output);
            Assert.Contains("Normal Usage:", run.Output);
        }

        /// <summary>
        /// A bad value in a config file, given with -config or to TabLauncher mode, exits -1 too.
        /// </summary>
        [Theory]
        [InlineData("-config=", "LogToConsole", "maybe", "Invalid value for 'LogToConsole' specified: maybe")]
        [InlineData("TabLauncher ", "Tests", "a", "Must supply ServerName when executing in TabLauncher mode")]
        public void BadConfigValueExitsWithUsage(string argument, string key, string value, string reason)
        {
            ServiceRun run = new ServiceRun(argument + ServiceRun.Config(key, value));

            Assert.Equal(ServiceRun.InvalidInput, run.Exit());
            Assert.Contains(reason, run.Output);
        }
    }
}
