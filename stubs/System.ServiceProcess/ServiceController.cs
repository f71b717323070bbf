// Stand-in for the framework's System.ServiceProcess, whose ServiceController Mono does not implement,
// so that Garranix.Classes runs on Linux. Not Windows: it reads and changes the service files that
// stubs/advapi32.c keeps, with only the members that the library calls.
using System.IO;
using Microsoft.Win32;

namespace System.ServiceProcess
{
  public enum ServiceControllerStatus
  {
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
  }

  public class ServiceController : ComponentModel.Component
  {
    // The lines of a service's file, as stubs/advapi32.c writes them.
    private const int NameLine = 0, DisplayNameLine = 1, BinaryPathLine = 2, StartTypeLine = 3, StateLine = 5;

    private readonly string name;

    public ServiceController(string name)
    {
      this.name = name;
    }

    private static FileInfo[] ServiceFiles()
    {
      return Directory.CreateDirectory(Environment.GetEnvironmentVariable("RSD_SERVICES_DIR") ?? "/tmp/rsd-services").GetFiles();
    }

    public static ServiceController[] GetServices()
    {
      FileInfo[] files = ServiceFiles();
      var services = new ServiceController[files.Length];
      for (int i = 0; i < files.Length; i++)
        services[i] = new ServiceController(File.ReadAllLines(files[i].FullName)[NameLine]);
      return services;
    }

    /// <summary>
    /// The file of the service named by its name or display name, compared without case.
    /// </summary>
    private string FilePath()
    {
      foreach (FileInfo file in ServiceFiles())
      {
        string[] lines = File.ReadAllLines(file.FullName);
        if (name.Equals(lines[NameLine], StringComparison.OrdinalIgnoreCase) ||
            name.Equals(lines[DisplayNameLine], StringComparison.OrdinalIgnoreCase))
          return file.FullName;
      }
      throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
    }

    /// <summary>
    /// Also writes the key that Windows' service manager keeps for a service, once for a service
    /// created since, from when the registry alone holds its start type. The key is named as the
    /// library names it, trailing backslash included, as Mono caches each spelling apart.
    /// </summary>
    public string ServiceName
    {
      get
      {
        string path = FilePath();
        string[] lines = File.ReadAllLines(path);
        if (lines[StartTypeLine] != "")
        {
          using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\" + lines[NameLine] + "\\"))
          {
            key.SetValue("Start", int.Parse(lines[StartTypeLine]), RegistryValueKind.DWord);
            key.SetValue("ImagePath", lines[BinaryPathLine]);
            key.SetValue("DisplayName", lines[DisplayNameLine]);
          }
          lines[StartTypeLine] = "";
          File.WriteAllLines(path, lines);
        }
        return lines[NameLine];
      }
    }

    public string DisplayName
    {
      get { return File.ReadAllLines(FilePath())[DisplayNameLine]; }
    }

    public ServiceControllerStatus Status
    {
      get { return (ServiceControllerStatus)int.Parse(File.ReadAllLines(FilePath())[StateLine]); }
    }

    /// <summary>
    /// Status is read afresh each time, so there is nothing to refresh.
    /// </summary>
    public void Refresh()
    {
    }

    public void Start()
    {
      SetStatus(ServiceControllerStatus.Running);
    }

    public void Continue()
    {
      SetStatus(ServiceControllerStatus.Running);
    }

    public void Stop()
    {
      SetStatus(ServiceControllerStatus.Stopped);
    }

    private void SetStatus(ServiceControllerStatus status)
    {
      string path = FilePath();
      string[] lines = File.ReadAllLines(path);
      lines[StateLine] = ((int)status).ToString();
      File.WriteAllLines(path, lines);
    }
  }
}
