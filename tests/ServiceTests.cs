/*
 * Exercises RSDService's install, uninstall, status, start, stop, start state and path calls
 * through the service folder and registry that the static constructor sets up. The constructor
 * fixes both locations through environment variables and forces the library's module initializer
 * before any test runs. Every test installs services under a name of its own, because all tests
 * share one folder for the life of the process. Each test then asserts what the calls return and
 * what state they leave.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Xunit;

namespace Garranix.Classes.Tests
{
  /// <summary>
  /// Runs RSDService against the stand-ins of stubs/, each test process with a service folder and a
  /// registry of its own.
  /// </summary>
  public class ServiceTests
  {
    /// <summary>
    /// Lies under a folder whose name holds a space, so the unquoted command line in Path2 still
    /// has to resolve to this folder.
    /// </summary>
    private static readonly string Exe;

    static ServiceTests()
    {
      // The "N" format gives 32 hex digits without hyphens, so each run starts from an empty root
      // and sees no services from earlier runs.
      string root = Path.Combine(Path.GetTempPath(), "garranix-tests-" + Guid.NewGuid().ToString("N"));
      // Both variables must be set before the first service or registry call, or those calls would
      // use the default locations.
      Environment.SetEnvironmentVariable("RSD_SERVICES_DIR", Path.Combine(root, "services"));
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
      Exe = Path.Combine(root, "Program Files", "svc.exe");
      Directory.CreateDirectory(Path.GetDirectoryName(Exe));
      // The file must exist because GetServicePath returns "" for an executable missing from disk,
      // as Path3 shows.
      File.WriteAllText(Exe, "");
      // Mono runs the module initializer only once a method of the library runs, too late for the
      // methods that use RSDWin32's types.
      RuntimeHelpers.RunModuleConstructor(typeof(RSDService).Module.ModuleHandle);
    }

    private static void Install(string name, StartState startState = StartState.DemandStart)
    {
      // The display name is the service name plus " Display", which
      // GetServiceStartStateTakesADisplayName looks the service up by.
      RSDService.InstallService(name, name + " Display", "A test service", "\"" + Exe + "\" -k run", startState);
    }

    [Fact]
    public void RSDWin32IsLoadedFromTheLibrarysResource()
    {
      // The assembly is absent from the base directory, so the successful load below can only come
      // from the library's resolve handler.
      Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RSDWin32.dll")));
      Assert.Equal("RSDWin32", Assembly.Load("RSDWin32").GetName().Name);
      // The runtime may raise the resolve event again for the same name, from other referencing code.
      MethodInfo resolve = typeof(ModuleInitializer).GetMethod("CurrentDomainAssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static);
      // Both calls must return the very same Assembly object, not two loads of the same bytes.
      Assert.Same(resolve.Invoke(null, new object[] { null, new ResolveEventArgs("RSDWin32") }), resolve.Invoke(null, new object[] { null, new ResolveEventArgs("RSDWin32") }));
      // A name the handler does not supply falls through to the runtime's own
      // FileNotFoundException.
      Assert.Throws<FileNotFoundException>(() => Assembly.Load("NotEmbedded"));
    }

    [Fact]
    public void InstallServiceCreatesAStoppedServiceWithTheGivenStartType()
    {
      Install("Install1", StartState.AutoStart);

      Assert.True(RSDService.ServiceExists("Install1"));
      Assert.Equal(ServiceStatus.Stopped, RSDService.GetServiceStatus("Install1"));
      Assert.Equal(StartState.AutoStart, RSDService.GetServiceStartState("Install1"));
    }

    [Fact]
    public void InstallServiceKeepsAnExistingServicesConfigurationAndRefusesAnEmptyName()
    {
      Install("Install2");
      // Installing over an existing name changes nothing: start type and path stay those of the
      // first install.
      RSDService.InstallService("Install2", "Other", "Other description", "/elsewhere/other.exe", StartState.Disabled);

      Assert.Equal(StartState.DemandStart, RSDService.GetServiceStartState("Install2"));
      Assert.Equal(Path.GetDirectoryName(Exe), RSDService.GetServicePath("Install2"));
      var error = Assert.Throws<Win32Exception>(() => RSDService.InstallService("", "x", "x", Exe, StartState.DemandStart));
      Assert.StartsWith("CreateService Error: ", error.Message);
      // The Win32Exception carries the native code that CreateService reported for the empty name.
      Assert.Equal(123, error.NativeErrorCode);
    }

    [Fact]
    public void UninstallServiceStopsAndDeletesTheService()
    {
      Install("Uninstall1");
      // Started first so that UninstallService has a running service to stop before it deletes it.
      RSDService.StartService("Uninstall1", true);

      RSDService.UninstallService("Uninstall1");

      Assert.False(RSDService.ServiceExists("Uninstall1"));
      Assert.Equal(ServiceStatus.NotFound, RSDService.GetServiceStatus("Uninstall1"));
    }

    [Fact]
    public void EveryJobHandlesAnUnknownService()
    {
      // Must not throw; the asserts that follow pin each call's answer for a missing service, with
      // StopService alone returning true.
      RSDService.UninstallService("Unknown");
      Assert.Equal(ServiceStatus.NotFound, RSDService.GetServiceStatus("Unknown"));
      Assert.False(RSDService.ServiceExists("Unknown"));
      Assert.False(RSDService.IsRunning("Unknown"));
      Assert.False(RSDService.StartService("Unknown", true));
      Assert.True(RSDService.StopService("Unknown", true));
      Assert.Equal(StartState.Unknown, RSDService.GetServiceStartState("Unknown"));
      Assert.False(RSDService.SetServiceStartState("Unknown", StartState.Disabled));
      Assert.Equal("", RSDService.GetServicePath("Unknown"));
    }

    [Fact]
    public void GetServiceStatusFollowsTheService()
    {
      Install("Status1");
      Assert.Equal(ServiceStatus.Stopped, RSDService.GetServiceStatus("Status1"));

      RSDService.StartService("Status1", true);

      Assert.Equal(ServiceStatus.Running, RSDService.GetServiceStatus("Status1"));
    }

    [Fact]
    public void ServiceExistsComparesNamesWithoutCase()
    {
      Install("Exists1");

      Assert.True(RSDService.ServiceExists("EXISTS1"));
      Assert.True(RSDService.ServiceExists("exists1"));
    }

    [Fact]
    public void IsRunningOnlyForARunningService()
    {
      Install("Running1");
      Assert.False(RSDService.IsRunning("Running1"));

      RSDService.StartService("Running1", true);

      Assert.True(RSDService.IsRunning("Running1"));
    }

    [Fact]
    public void StartServiceStartsAStoppedServiceAndAcceptsARunningOne()
    {
      Install("Start1");

      Assert.True(RSDService.StartService("Start1", true));
      Assert.Equal(ServiceStatus.Running, RSDService.GetServiceStatus("Start1"));
      Assert.True(RSDService.StartService("Start1", true));
    }

    [Fact]
    public void StopServiceStopsARunningServiceAndAcceptsAStoppedOne()
    {
      Install("Stop1");
      RSDService.StartService("Stop1", true);

      Assert.True(RSDService.StopService("Stop1", true));
      Assert.Equal(ServiceStatus.Stopped, RSDService.GetServiceStatus("Stop1"));
      Assert.True(RSDService.StopService("Stop1", true));
    }

    [Fact]
    public void ADisabledServiceIsRefusedByStartAndStoppedByStop()
    {
      Install("Disabled1");
      RSDService.StartService("Disabled1", true);
      // Disabled1 is disabled while running, yet StopService below still stops it; Disabled2 is
      // installed disabled and must refuse to start.
      RSDService.SetServiceStartState("Disabled1", StartState.Disabled);
      Install("Disabled2", StartState.Disabled);

      Assert.True(RSDService.StopService("Disabled1", true));
      Assert.Equal(ServiceStatus.Stopped, RSDService.GetServiceStatus("Disabled1"));
      Assert.False(RSDService.StartService("Disabled2", true));
      Assert.Equal(ServiceStatus.Stopped, RSDService.GetServiceStatus("Disabled2"));
    }

    [Fact]
    public void GetServiceStartStateTakesADisplayName()
    {
      Install("StartState1", StartState.AutoStart);

      Assert.Equal(StartState.AutoStart, RSDService.GetServiceStartState("StartState1 Display"));
    }

    [Fact]
    public void SetServiceStartStateWritesTheStartValue()
    {
      Install("SetStartState1");

      Assert.True(RSDService.SetServiceStartState("SetStartState1", StartState.AutoStart));

      Assert.Equal(StartState.AutoStart, RSDService.GetServiceStartState("SetStartState1"));
    }

    [Fact]
    public void StartStateIsUnknownWithoutAKeyOrADwordValueAndSettingItIsNoError()
    {
      const string key = "SYSTEM\\CurrentControlSet\\Services\\NoDword\\";
      Install("NoDword");
      // The start state is read once before the key is opened, so the key exists when OpenSubKey
      // looks for it.
      RSDService.GetServiceStartState("NoDword");
      using (RegistryKey service = Registry.LocalMachine.OpenSubKey(key, true))
      {
        // A string value rather than a DWORD, so the start state reads Unknown and setting it
        // reports success yet leaves it Unknown.
        service.SetValue("Start", "2");
      }

      Assert.Equal(StartState.Unknown, RSDService.GetServiceStartState("NoDword"));
      Assert.True(RSDService.SetServiceStartState("NoDword", StartState.AutoStart));
      Assert.Equal(StartState.Unknown, RSDService.GetServiceStartState("NoDword"));

      // With the key gone the start state is Unknown again, and setting it is still no error.
      Registry.LocalMachine.DeleteSubKeyTree(key);

      Assert.Equal(StartState.Unknown, RSDService.GetServiceStartState("NoDword"));
      Assert.True(RSDService.SetServiceStartState("NoDword", StartState.AutoStart));
    }

    [Fact]
    public void GetServicePathGivesTheExecutablesFolder()
    {
      Install("Path1");

      Assert.Equal(Path.GetDirectoryName(Exe), RSDService.GetServicePath("Path1"));
    }

    [Fact]
    public void GetServicePathTakesAnUnquotedPathAndNeedsTheExecutableOnDisk()
    {
      // Unquoted path containing a space; the lookup below also uses "PATH2" to check that case is
      // ignored.
      RSDService.InstallService("Path2", "Path2", "", Exe + " -k run", StartState.DemandStart);
      RSDService.InstallService("Path3", "Path3", "", "\"/nowhere/svc.exe\" -k run", StartState.DemandStart);

      Assert.Equal(Path.GetDirectoryName(Exe), RSDService.GetServicePath("PATH2"));
      Assert.Equal("", RSDService.GetServicePath("Path3"));
    }
  }
}
