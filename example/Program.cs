// Example: installs, drives and removes one service through Garranix.Classes, as a service installer
// would, printing each step's result.
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Garranix.Classes.Example
{
  internal static class Program
  {
    private static int Main(string[] args)
    {
      if (args.Length != 3)
      {
        Console.Error.WriteLine("Usage: Example <service name> <display name> <binary path>");
        return 2;
      }
      string name = args[0];
      Trace.Listeners.Add(new ConsoleTraceListener());
      try
      {
        // ServiceExists comes first: it touches no RSDWin32 type, and running it runs the module
        // initializer that loads RSDWin32 for the calls after it.
        Show("ServiceExists", RSDService.ServiceExists(name));
        RSDService.InstallService(name, args[1], "Installed by the Garranix.Classes example", args[2], StartState.DemandStart);
        Show("InstallService", "done");
        Show("GetServiceStatus", RSDService.GetServiceStatus(name));
        StartState startState = RSDService.GetServiceStartState(name);
        Show("GetServiceStartState", startState);
        Show("StartService", RSDService.StartService(name, true));
        Show("IsRunning", RSDService.IsRunning(name));
        Show("GetServicePath", RSDService.GetServicePath(name));
        Show("StopService", RSDService.StopService(name, true));
        Show("SetServiceStartState Disabled", RSDService.SetServiceStartState(name, StartState.Disabled));
        Show("StartService", RSDService.StartService(name, true));
        Show("SetServiceStartState " + startState, RSDService.SetServiceStartState(name, startState));
        RSDService.UninstallService(name);
        Show("UninstallService", "done");
        Show("GetServiceStatus", RSDService.GetServiceStatus(name));
        return 0;
      }
      catch (Exception e) when (e is Win32Exception || e is ApplicationException)
      {
        Console.WriteLine("Failed: " + e.Message);
        return 1;
      }
    }

    private static void Show(string step, object result)
    {
      Console.WriteLine("{0}: {1}", step, result);
    }
  }
}
