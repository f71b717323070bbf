/*
 * Loads dependency assemblies embedded as manifest resources of the executing assembly. The module
 * initializer hooks AppDomain.AssemblyResolve, and each unresolved name is mapped to a resource,
 * read into memory and loaded from its bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Garranix.Classes
{
  internal class ModuleInitializer
  {
    // The runtime may ask for the same name more than once; one copy is loaded and handed out each
    // time, so its types stay the same.
    private static readonly Dictionary<string, Assembly> LoadedAssemblies = new Dictionary<string, Assembly>();

    [System.Runtime.CompilerServices.ModuleInitializer]
    public static void Run()
    {
      AppDomain.CurrentDomain.AssemblyResolve +=
          CurrentDomainAssemblyResolve;
    }

    static Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
    {
      string ns = typeof (ModuleInitializer).Namespace;
      string resourceName =  ns + ".Resources." + new AssemblyName(args.Name).Name + ".dll";

      lock (LoadedAssemblies)
      {
        Assembly assembly;
        if (!LoadedAssemblies.TryGetValue(resourceName, out assembly))
        {
          // A missing resource yields null, which is cached as well, so later requests for that
          // name get null at once.
          assembly = LoadAssemblyFromResource(resourceName);
          LoadedAssemblies[resourceName] = assembly;
        }
        return assembly;
      }
    }

    private static Assembly LoadAssemblyFromResource(string sResourceName)
    {
      using (Stream stream =
          Assembly.GetExecutingAssembly().GetManifestResourceStream(sResourceName))
      {
        if (stream == null)
        {
          return null;
        }

        byte[] assemblyRawBytes = new byte[stream.Length];
        stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
        return Assembly.Load(assemblyRawBytes);
      }
    }
  }
}
