/*
 * Checks that TheLog.WriteLine writes one trace line of the log type's number followed by the
 * message, and that TraceLine splits such a line back into type and message. Tests run one at a
 * time because Trace.Listeners is shared by the whole process.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garranix.Classes.Tests
{
  public class LogTests
  {
    private static string Logged(System.Action write)
    {
      var writer = new StringWriter();
      var listener = new TextWriterTraceListener(writer);
      Trace.Listeners.Add(listener);
      try
      {
        write();
      }
      finally
      {
        // Removing in finally keeps a throwing action from leaving the listener attached and
        // capturing later tests' output.
        Trace.Listeners.Remove(listener);
      }
      return writer.ToString().TrimEnd();
    }

    [Fact]
    public void WriteLinePrefixesTheLogTypeAndTraceLineReadsItBack()
    {
      string line = Logged(() => TheLog.WriteLine(LogType.Warning, "Service {0} is {1}", "A", 4));

      Assert.Equal("1Service A is 4", line);
      var read = new TraceLine(line);
      Assert.Equal(LogType.Warning, read.LogType);
      Assert.Equal("Service A is 4", read.Message);
      Assert.Equal("2oops", Logged(() => TheLog.WriteLine(LogType.Error, "oops")));
      Assert.Equal("0done", Logged(() => TheLog.WriteLine("done")));
    }

    [Fact]
    public void MessagesAreFormattedOnlyWhenArgumentsAreGiven()
    {
      Assert.Equal("0{not a placeholder}", Logged(() => TheLog.WriteLine("{not a placeholder}")));
      Assert.Equal("1{x}", Logged(() => TheLog.WriteLine(LogType.Warning, "{x}")));
      // Escaped braces collapse only when arguments are given: "{{{0}}}" with 7 becomes "{7}".
      Assert.Equal("0{7}", Logged(() => TheLog.WriteLine("{{{0}}}", 7)));
    }
  }
}
