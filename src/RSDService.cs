/*
 * Installs, removes, starts, stops and inspects Windows services on the local machine. Install,
 * uninstall and status queries go through the AdvApi32 service control manager wrappers, closing
 * their handles in finally blocks. Start and stop use ServiceController: they check existence and
 * start type, wait out pending states, then send the command and poll the status. Start types are
 * read and written as the Start registry value, and progress and errors go to TheLog.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using RSDWin32;

namespace Garranix.Classes
{
  /// <summary>
  /// Values match the numbers stored in the Start value under a service's registry key and are cast
  /// directly to and from it; Unknown is returned when that value could not be read.
  /// </summary>
  public enum StartState
  {
    BootStart = 0,
    SystemStart = 1,
    AutoStart = 2,
    DemandStart = 3,
    Disabled = 4,
    Unknown = 99999999
  };

  public static class RSDService
  {
    private const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;

    /// <summary>
    /// The service is stopped, with waiting, before it is deleted. A service that cannot be opened,
    /// for any reason, is logged and skipped without error. A failed delete throws with the Win32
    /// error code in its message.
    /// </summary>
    public static void UninstallService(string serviceName)
    {
      IntPtr scman = OpenSCManager(ScmAccessRights.AllAccess);

      try
      {
        IntPtr service = AdvApi32.OpenService(scman, serviceName, ServiceAccessRights.AllAccess);
        if (service == IntPtr.Zero)
        {
          TheLog.WriteLine("Service not found. skipping uninstall");
          return;
        }
        try
        {
          StopService(serviceName, true);
          if (!AdvApi32.DeleteService(service))
          {
            throw new ApplicationException("Could not delete service " + Marshal.GetLastWin32Error());
          }
        }
        finally
        {
          AdvApi32.CloseServiceHandle(service);
        }
      }
      finally
      {
        AdvApi32.CloseServiceHandle(scman);
      }
    }

    /// <summary>
    /// Creates the service only when it cannot be opened by name; an existing one keeps its display
    /// name, binary path and start type, and only its description is rewritten. startFlag reaches
    /// CreateService through a numeric cast.
    /// </summary>
    public static void InstallService(string sServiceName, string sDisplayName, string sDescription, string sFileName, StartState startFlag)
    {
      IntPtr scman = OpenSCManager(ScmAccessRights.AllAccess);
      try
      {
        
        IntPtr service = AdvApi32.OpenService(scman, sServiceName, ServiceAccessRights.AllAccess);
        try
        {
          if (service == IntPtr.Zero)
          {
            service = AdvApi32.CreateService(scman, sServiceName, sDisplayName,
              ServiceAccessRights.AllAccess, SERVICE_WIN32_OWN_PROCESS, (ServiceBootFlag)startFlag,
              ServiceError.Normal, sFileName, null, IntPtr.Zero,
              null, null, null);
          }

          // The last Win32 error is captured right after OpenService or CreateService, before
          // another call can overwrite it; it is used only when no handle was obtained.
          var exception = new Win32Exception(Marshal.GetLastWin32Error());
          if (service == IntPtr.Zero)
          {
            throw new Win32Exception(exception.NativeErrorCode, "CreateService Error: " + exception.Message);
          }

          var description = new SERVICE_DESCRIPTION();
          description.Description = sDescription;
          bool bDescriptionSet = AdvApi32.ChangeServiceConfig2(service, SERVICE_CONFIG.SERVICE_CONFIG_DESCRIPTION, ref description);
          if (!bDescriptionSet)
          {
            throw new Win32Exception();
          }
        }
        finally
        {
          if (service != IntPtr.Zero)
          {
            AdvApi32.CloseServiceHandle(service);
          }
        }
      }
      finally
      {
        AdvApi32.CloseServiceHandle(scman);
      }
    }

    private static IntPtr OpenSCManager(ScmAccessRights rights)
    {
      IntPtr scman = AdvApi32.OpenSCManager(null, null, rights);
      if (scman == IntPtr.Zero)
      {
        throw new ApplicationException("Could not connect to service control manager.");
      }

      return scman;
    }

    /// <summary>
    /// Scans every Win32_Service instance from WMI for a case-insensitive name match. PathName is a
    /// command line that may be quoted and carry arguments, so FindExecutable extracts the
    /// executable and its directory is returned. An empty string means no match or no executable
    /// found on disk.
    /// </summary>
    public static string GetServicePath(string sServiceName)
    {

      var wmiService = new ManagementClass("Win32_Service");
      foreach (ManagementObject service in wmiService.GetInstances())
      {
        string currentServiceName = service.GetPropertyValue("Name").ToString();
        if (currentServiceName.Equals(sServiceName, StringComparison.InvariantCultureIgnoreCase))
        {
          string fullSvcPath = service.GetPropertyValue("PathName").ToString();
          TheLog.WriteLine("Service ImagePath: " + fullSvcPath);
          var fullPath = FindExecutable(fullSvcPath);
          TheLog.WriteLine("Service Executable: " + fullPath);
          if (!String.IsNullOrEmpty(fullPath))
          {
            string pathName = Path.GetDirectoryName(fullPath);
            TheLog.WriteLine("Service Directory: " + pathName);
            return pathName;
          }
        }
      }
      TheLog.WriteLine(LogType.Warning, "Service not found, returning empty");
      return "";
    }

    private static string FindExecutable(string sFullPath)
    {
      // Tries each ".exe" occurrence from left to right, cutting just after it and trimming
      // quotes. For "\"C:\Program Files\App\svc.exe\" -run" the first cut trims to C:\Program
      // Files\App\svc.exe. A folder such as C:\x.exe\ fails File.Exists, so the next occurrence is
      // tried.
      for (int i = sFullPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); i != -1; i = sFullPath.IndexOf(".exe", i + 1, StringComparison.OrdinalIgnoreCase))
      {
        string exe = sFullPath.Substring(0, i + 4);
        string exePath = exe.Trim('"');
        if (File.Exists(exePath))
        {
          return exePath;
        }
      }

      return null;
    }

    /// <summary>
    /// False both for a missing service and for any error creating or reading the controller, which
    /// is logged.
    /// </summary>
    public static bool IsRunning(string sService)
    {
      if (!ServiceExists(sService))
      {
        return false;
      }
      try
      {
        var svc = new ServiceController(sService);
        return (svc.Status == ServiceControllerStatus.Running);
      }
      catch (Exception exc)
      {
        TheLog.WriteLine(LogType.Error, exc.Message);
        return false;
      }
    }

    /// <summary>
    /// Acts only on start-, pause- or stop-pending, then polls every 500 ms until Running, Paused
    /// or Stopped. The counter throws once it passes 600, after 601 sleeps, about 300 seconds.
    /// </summary>
    private static void WaitForServiceToStabilize(ServiceController service)
    {
      if (service.Status == ServiceControllerStatus.StartPending || service.Status == ServiceControllerStatus.PausePending || service.Status == ServiceControllerStatus.StopPending)
      {
        int iMaxWait = 0;
        while (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.Paused && service.Status != ServiceControllerStatus.Stopped)
        {
          if (iMaxWait > 600) // 5 minutes
          {
            throw new Exception(String.Format("Timeout (5min) waiting for service to stabilize {0}", service.DisplayName));
          }
          Thread.Sleep(500);
          iMaxWait++;
          service.Refresh();
        }
      }
    }

    /// <summary>
    /// Returns only true: the loop ends only on a matching status and otherwise throws after the
    /// same roughly 300 seconds. Refresh is needed because ServiceController caches its status.
    /// </summary>
    private static bool WaitForStatus(ServiceController service, ServiceControllerStatus status)
    {
      TheLog.WriteLine("Waiting for service status: {0}", status);
      service.Refresh();

      int iMaxWait = 0;
      while (service.Status != status)
      {
        if (iMaxWait > 600) // 5 minutes
        {
          throw new Exception(String.Format("Timeout (5min) waiting for service <{0}> status change to <{1}>, current status <{2}>", service.DisplayName, status, service.Status));
        }
        Thread.Sleep(500);
        iMaxWait++;
        service.Refresh();
      }

      TheLog.WriteLine("Service status: {0}", service.Status);
      return service.Status == status;
    }

    /// <summary>
    /// Names are compared upper-cased, so the match ignores case. Only a Win32Exception from the
    /// enumeration is caught; it is logged and gives false.
    /// </summary>
    public static bool ServiceExists(string serviceName)
    {
      bool serviceExists = false;
      try
      {
        ServiceController[] services = ServiceController.GetServices();
        foreach (ServiceController sc in services)
        {
          if (sc.ServiceName.ToUpper() == serviceName.ToUpper())
          {
            serviceExists = true;
            break;
          }
        }
      }
      catch (Win32Exception ex)
      {
        TheLog.WriteLine(LogType.Error, ex.Message);
      }
      return serviceExists;
    }

    public static ServiceStatus GetServiceStatus(string serviceName)
    {
      // Any failure to open the service, not only its absence, is reported as NotFound.
      IntPtr scman = OpenSCManager(ScmAccessRights.Connect);

      try
      {
        IntPtr service = AdvApi32.OpenService(scman, serviceName, ServiceAccessRights.QueryStatus);
        if (service == IntPtr.Zero) return ServiceStatus.NotFound;

        try
        {
          var status = new SERVICE_STATUS();
          if (AdvApi32.QueryServiceStatus(service, status) == 0)
          {
            throw new ApplicationException("Failed to query service status.");
          }

          // The Win32 current-state codes 1 to 7 line up with ServiceStatus from Stopped to
          // Paused, so a plain cast converts them.
          return (ServiceStatus)status.dwCurrentState;
        }
        finally
        {
          AdvApi32.CloseServiceHandle(service);
        }
      }
      finally
      {
        AdvApi32.CloseServiceHandle(scman);
      }
    }

    /// <summary>
    /// The controller turns the given name, which may be a display name, into the key name. The key
    /// is opened writable, so missing rights raise an exception. Any exception is logged; it, a
    /// missing key or a non-integer Start value all give Unknown.
    /// </summary>
    public static StartState GetServiceStartState(string serviceName)
    {
      try
      {
        using var sc = new ServiceController(serviceName);
        using RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey serviceKey = rk.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + sc.ServiceName + "\\", true);
        if (serviceKey != null)
        {
          var startValue = serviceKey.GetValue("Start");
          if (startValue is int)
          {
            return (StartState)(int)startValue;
          }
        }
      }
      catch (Exception ex)
      {
        TheLog.WriteLine(LogType.Error, ex.Message);
      }
      return StartState.Unknown;
    }

    /// <summary>
    /// Writes only when the key exists and already holds an integer Start value; otherwise nothing
    /// is written, yet true is still returned. False means an exception, which is logged.
    /// </summary>
    public static bool SetServiceStartState(string serviceName, StartState startState)
    {
      try
      {
        using var sc = new ServiceController(serviceName);
        using RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey serviceKey = rk.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + sc.ServiceName + "\\", true);
        if (serviceKey != null)
        {
          var startValue = serviceKey.GetValue("Start");
          if (startValue is int)
          {
            var value = (StartState)(int)startValue;
            TheLog.WriteLine("Service start updated, old state: {0}, new: {1}", value, startState);
            serviceKey.SetValue("Start", (int)startState, RegistryValueKind.DWord);
          }
        }

        return true;
      }
      catch (Exception ex)
      {
        TheLog.WriteLine(LogType.Error, ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Returns false for a missing or disabled service or on any exception, including a wait
    /// timeout. Stopped is started and Paused continued; any other status counts as running. Up to
    /// 10 attempts run, 10 seconds apart; without bWait a sent command counts as success. extraWait
    /// is in milliseconds, slept after each attempt.
    /// </summary>
    public static bool StartService(string sService, bool bWait, int extraWait = 0)
    {
      TheLog.WriteLine("Starting service " + sService);
      if (!ServiceExists(sService))
      {
        TheLog.WriteLine(LogType.Warning, "Service {0} doesn't exist, aborting Start action", sService);
        return false;
      }

      try
      {
        using ServiceController sc = new ServiceController(sService);

        if (GetServiceStartState(sService) == StartState.Disabled)
        {
          TheLog.WriteLine(LogType.Warning, "Service {0} is Disabled, aborting Start action", sService);
          return false;
        }

        WaitForServiceToStabilize(sc);

        bool bStarted;
        // A paused service is sent Continue, as Start would be refused.
        if (sc.Status.Equals(ServiceControllerStatus.Stopped) || sc.Status.Equals(ServiceControllerStatus.Paused))
        {
          int iTries = 0;
          while (true)
          {
            TheLog.WriteLine("Starting service");
            if (sc.Status.Equals(ServiceControllerStatus.Paused))
              sc.Continue();
            else
              sc.Start();
            bStarted = !bWait || WaitForStatus(sc, ServiceControllerStatus.Running);
            if ( extraWait > 0 )
            {
              // Integer division: an extraWait of 2500 is logged as 2 seconds, but the full 2.5
              // seconds is slept.
              TheLog.WriteLine("Waiting an additional " + extraWait/1000 + " seconds");
              Thread.Sleep(extraWait);
            }
            iTries++;
            if (bStarted || iTries >= 10)
            {
              break;
            }
            TheLog.WriteLine("Start failed, waiting 10 seconds and retrying");
            Thread.Sleep(10000);
          }

        }
        else
        {
          TheLog.WriteLine("Service already running");
          bStarted = true;
        }
        return bStarted;
      }
      catch (Exception exc)
      {
        TheLog.WriteLine(LogType.Error, exc.Message);
        return false;
      }
    }

    /// <summary>
    /// A missing service counts as stopped. Running or Paused services get Stop, with the same
    /// retry, wait and extraWait handling as StartService; any other status counts as stopped.
    /// Exceptions, including wait timeouts, are logged and give false.
    /// </summary>
    public static bool StopService(string sService, bool bWait, int extraWait = 0)
    {
      bool bStopped;

      if (!ServiceExists(sService))
      {
        TheLog.WriteLine(LogType.Info, "Service {0} doesn't exist, no need to stop", sService);
        return true;
      }

      try
      {
        using ServiceController sc = new ServiceController(sService);

        // A disabled service counts as stopped only once it is stopped; one disabled while running is
        // still stopped below.
        if (GetServiceStartState(sService) == StartState.Disabled && sc.Status.Equals(ServiceControllerStatus.Stopped))
        {
          TheLog.WriteLine(LogType.Info, "Service {0} is Disabled, so it's already stopped", sService);
          return true;
        }

        WaitForServiceToStabilize(sc);

        if (sc.Status.Equals(ServiceControllerStatus.Running) || sc.Status.Equals(ServiceControllerStatus.Paused))
        {
          int iTries = 0;
          while (true)
          {
            TheLog.WriteLine("Stopping service");
            sc.Stop();
            bStopped = !bWait || WaitForStatus(sc, ServiceControllerStatus.Stopped);
            if (extraWait > 0)
            {
              TheLog.WriteLine("Waiting for an additional " + extraWait/1000 + " seconds");
              Thread.Sleep(extraWait);
            }
            iTries++;
            if (bStopped || iTries >= 10)
            {
              break;
            }
            TheLog.WriteLine("Stop failed, waiting 10 seconds and retrying");
            Thread.Sleep(10000);
          }
        }
        else
        {
          TheLog.WriteLine("Service not running");
          bStopped = true;
        }

        return bStopped;
      }
      catch (Exception exc)
      {
        TheLog.WriteLine(LogType.Error, exc.Message);
        return false;
      }
    }
  }
}
