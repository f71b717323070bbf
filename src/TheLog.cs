/*
 * Writes log lines through System.Diagnostics.Trace, each encoded by TraceLine as the LogType
 * number followed by the message. Console output appears only after WriteToConsole adds a console
 * listener.
 */
using System;
using System.Diagnostics;

namespace Garranix.Classes
{
  enum LogType
  {
    Info,
    Warning,
    Error
  }

  static class TheLog
  {
    internal static void WriteToConsole()
    {
      Trace.Listeners.Add(new ConsoleTraceListener());
    }

    internal static void WriteLine(LogType logType, string sMessage, params object[] args)
    {
      string s;
      // The message is formatted only when arguments are given, so braces in a plain message stay
      // as text.
      if ( args.Length == 0 )
        s = new TraceLine(logType, sMessage).ToString();
      else
        s = new TraceLine(logType, String.Format(sMessage, args)).ToString();
      Trace.WriteLine(s);
    }

    internal static void WriteLine()
    {
      Trace.WriteLine(new TraceLine(LogType.Info, "").ToString());
    }

    internal static void WriteLine(string sMessage, params object[] args)
    {
      string s;
      if (args.Length == 0)
        s = new TraceLine(LogType.Info, sMessage).ToString();
      else
        s = new TraceLine(LogType.Info, String.Format(sMessage, args)).ToString();
      Trace.WriteLine(s);
    }
  }

  class TraceLine
  {
    public LogType LogType;
    public string Message;

    public override string ToString()
    {
      // A Warning with message "disk low" becomes "1disk low"; the string constructor below
      // reverses this.
      return (int)LogType + Message;
    }

    public TraceLine(string sLine)
    {
      char first = sLine[0];
      Message = sLine.Substring(1);
      LogType = (LogType)Int32.Parse("" + first);
    }

    public TraceLine(LogType logType, string sMessage)
    {
      LogType = logType;
      Message = sMessage;
    }
  }
}
