/*
 * Checks that the application logger sends error events to the console's error writer and
 * everything else to its output writer. It also checks that a ConsoleLogWriter line lands on the
 * console once and in the single log file. The temp folder is removed even when an assertion
 * fails.
 */
using Serilog.Events;
using Xunit;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Tests;

public class ApplicationLogTests
{
    [Fact]
    public void ConsoleSinkSendsErrorsToTheErrorWriterAndSkipsLinesFromTheConsole()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var output = new StringWriter();
            var error = new StringWriter();
            // The logger is disposed before the assertions, so it has flushed both writers and the
            // file by then.
            using (var logger = ApplicationLog.CreateLogger(directory, consoleOutput: output, consoleError: error))
            {
                logger.Information("started {Count}", 3);
                logger.Error("upload failed");
                new ConsoleLogWriter(logger, output, LogEventLevel.Information).WriteLine("printed once");
            }

            var console = output.ToString();
            Assert.Contains("started 3", console);
            Assert.DoesNotContain("upload failed", console);
            Assert.Contains("upload failed", error.ToString());
            // Splitting on the text gives two parts only when it appears exactly once, which shows
            // that the logger's console sink did not echo the line a second time.
            Assert.Equal(2, console.Split("printed once").Length);
            Assert.Contains("printed once", File.ReadAllText(Directory.GetFiles(directory).Single()));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
