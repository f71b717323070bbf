/*
 * Declares platform-invoke entry points into advapi32.dll for the service control manager, with
 * the enums and structs their parameters take. A caller opens the manager with OpenSCManager and
 * passes that handle to OpenService or CreateService to get a service handle. The service handle
 * then goes to ChangeServiceConfig2, QueryServiceStatus or DeleteService, and each handle is
 * released with CloseServiceHandle. SetLastError lets Marshal.GetLastWin32Error report the code of
 * a failed call.
 */
using System;
using System.Runtime.InteropServices;

namespace RSDWin32
{
  /// <summary>
  /// The service control manager calls of advapi32.dll that Garranix.Classes uses.
  /// </summary>
  public static class AdvApi32
  {
    /// <summary>
    /// CharSet.Unicode marshals strings as UTF-16 and binds the W-suffixed entry points; a zero
    /// IntPtr return means the call failed.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenSCManager(string machineName, string databaseName, ScmAccessRights desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, ServiceAccessRights desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateService(IntPtr hSCManager, string serviceName, string displayName,
      ServiceAccessRights desiredAccess, int serviceType, ServiceBootFlag startType, ServiceError errorControl,
      string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName,
      string password);

    /// <summary>
    /// Info level SERVICE_CONFIG_DESCRIPTION pairs with SERVICE_DESCRIPTION, whose string field
    /// marshals as a pointer to a UTF-16 string.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfig2(IntPtr hService, SERVICE_CONFIG infoLevel, ref SERVICE_DESCRIPTION info);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool DeleteService(IntPtr hService);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CloseServiceHandle(IntPtr hSCObject);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int QueryServiceStatus(IntPtr hService, [In, Out] SERVICE_STATUS serviceStatus);
  }

  [Flags]
  public enum ScmAccessRights : uint
  {
    Connect = 0x0001,
    AllAccess = 0xF003F
  }

  [Flags]
  public enum ServiceAccessRights : uint
  {
    QueryStatus = 0x0004,
    AllAccess = 0xF01FF
  }

  public enum ServiceBootFlag : uint
  {
    BootStart = 0,
    SystemStart = 1,
    AutoStart = 2,
    DemandStart = 3,
    Disabled = 4
  }

  public enum ServiceError : uint
  {
    Normal = 1
  }

  public enum SERVICE_CONFIG : uint
  {
    SERVICE_CONFIG_DESCRIPTION = 1
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct SERVICE_DESCRIPTION
  {
    public string Description;
  }

  /// <summary>
  /// As a class it is passed by reference, and [In, Out] on QueryServiceStatus copies the seven
  /// fields back, so their order must stay as declared.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SERVICE_STATUS
  {
    public int dwServiceType;
    public int dwCurrentState;
    public int dwControlsAccepted;
    public int dwWin32ExitCode;
    public int dwServiceSpecificExitCode;
    public int dwCheckPoint;
    public int dwWaitHint;
  }
}
