// Stand-in for the framework's System.Management, whose WMI classes Mono does not implement, so that
// Garranix.Classes runs on Linux. Not WMI: it serves Win32_Service alone, from the service files that
// stubs/advapi32.c keeps, with only the members that the library calls.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
  public class ManagementClass
  {
    public ManagementClass(string path)
    {
    }

    public ManagementObjectCollection GetInstances()
    {
      var services = new List<ManagementBaseObject>();
      string dir = Environment.GetEnvironmentVariable("RSD_SERVICES_DIR") ?? "/tmp/rsd-services";
      foreach (FileInfo file in Directory.CreateDirectory(dir).GetFiles())
      {
        // Lines of a service's file: name, display name, binary path, ...
        string[] lines = File.ReadAllLines(file.FullName);
        services.Add(new ManagementObject(lines[0], lines[2]));
      }
      return new ManagementObjectCollection(services);
    }
  }

  public class ManagementObjectCollection
  {
    private readonly List<ManagementBaseObject> objects;

    internal ManagementObjectCollection(List<ManagementBaseObject> objects)
    {
      this.objects = objects;
    }

    public ManagementObjectEnumerator GetEnumerator()
    {
      return new ManagementObjectEnumerator(objects);
    }

    public class ManagementObjectEnumerator : IDisposable
    {
      private readonly List<ManagementBaseObject> objects;
      private int index = -1;

      internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
      {
        this.objects = objects;
      }

      public ManagementBaseObject Current
      {
        get { return objects[index]; }
      }

      public bool MoveNext()
      {
        return ++index < objects.Count;
      }

      public void Dispose()
      {
      }
    }
  }

  public class ManagementBaseObject
  {
    private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

    internal ManagementBaseObject(string name, string pathName)
    {
      properties["Name"] = name;
      properties["PathName"] = pathName;
    }

    public object GetPropertyValue(string propertyName)
    {
      return properties[propertyName];
    }
  }

  public class ManagementObject : ManagementBaseObject
  {
    internal ManagementObject(string name, string pathName) : base(name, pathName)
    {
    }
  }
}
