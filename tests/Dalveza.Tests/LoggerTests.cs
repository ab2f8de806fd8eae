/*
 * Checks that the logger, set to Warning, writes only error and warning lines to a file under
 * /var/log, and that Init into a missing directory throws. The level is global, so it is restored
 * afterwards.
 */
using System.IO;
using Dalveza.Logger;
using Xunit;

namespace Dalveza.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void Logger_writes_the_lines_at_or_above_its_level_to_var_log()
        {
            Directory.CreateDirectory("/var/log/dalveza-tests");
            File.Delete("/var/log/dalveza-tests/test.log");
            var level = Logger.Logger.Level;
            try
            {
                Logger.Logger.Init("dalveza-tests", "test", true, false, false);
                Logger.Logger.Level = LogLevels.Warning;
                // ERROR and Warn are printed as Error and Warning, while Information and Verbose
                // fall below the threshold and are not written.
                Logger.Logger.WriteLine(LogLevels.ERROR, "tag", "kept error");
                Logger.Logger.WriteLine(LogLevels.Warn, "tag", "kept warning");
                Logger.Logger.WriteLine(LogLevels.Information, "tag", "dropped info");
                Logger.Logger.WriteLine(LogLevels.Verbose, "tag", "dropped verbose");

                var lines = File.ReadAllLines("/var/log/dalveza-tests/test.log");
                Assert.Equal(new[] { "[Error] tag: kept error", "[Warning] tag: kept warning" }, lines);
                Assert.Throws<DirectoryNotFoundException>(() => Logger.Logger.Init("dalveza-tests-missing", "test", true, false, false));
            }
            finally
            {
                Logger.Logger.Level = level;
            }
        }
    }
}
